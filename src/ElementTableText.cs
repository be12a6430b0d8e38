/*
 * Supplies the captions, tooltips, status messages, menu labels and undo-step names used around
 * the element property table. Each one is picked from Chinese, English and Japanese text through a
 * single private helper. Every member is a getter or method, not a stored field, so each read asks
 * UiI18n again and follows the current language without any reset. Parameterised members insert
 * counts, element names and column headers into all three templates before the choice is made.
 * IsIdNameHeader works the other way: it recognises the ID/name column header in any of the three
 * languages, so a table copied under one language can still be aligned on paste under another.
 */
using System;

namespace HydroStudio;

/// <summary>
/// 元件屬性總表（<see cref="ElementTableWindow"/>）與「設定總表」分頁
/// （<see cref="ElementTablePage"/>）共用、綁定譯文字典；由 UiI18n 統一切換。
/// </summary>
internal static class ElementTableText
{
    /// <summary>
    /// Arguments go to UiI18n.Pick in the fixed order Chinese, English, Japanese, and every member
    /// below relies on that order. Interpolated strings are evaluated before the call, so all three
    /// language variants are built on each access even though only one is returned.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ===== 視窗標題 / 操作列 =====

    public static string TitleSelected(string element, int selected, int total) =>
        P($"同類元件屬性總表 — {element}（已框選／多選 {selected} / 共 {total} 項）",
          $"Element Property Table — {element} ({selected} of {total} selected)",
          $"同種要素の属性一覧 — {element}（選択 {selected} / 全 {total} 件）");

    /// <summary>
    /// Like TitleSelected but without the selected count; for element "Pipe" and total 12 the
    /// English text is "Element Property Table — Pipe (12 items)".
    /// </summary>
    public static string TitleAll(string element, int total) =>
        P($"同類元件屬性總表 — {element}（共 {total} 項）",
          $"Element Property Table — {element} ({total} items)",
          $"同種要素の属性一覧 — {element}（全 {total} 件）");

    public static string ShowAllColumns => P("展開全部選填欄位", "Show all optional fields", "すべての任意項目を表示");

    public static string CopyButton => P("📤 複製至 Excel", "📤 Copy to Excel", "📤 Excel へコピー");

    public static string CopyTip =>
        P("複製為 Tab 分隔表格（Ctrl+C；多選時複製選取列，否則複製顯示列）",
          "Copy as a tab-separated table (Ctrl+C; copies the selected rows when several are selected, otherwise the visible rows)",
          "タブ区切りの表としてコピー（Ctrl+C。複数選択時は選択行、それ以外は表示行をコピー）");

    public static string PasteButton => P("📋 從 Excel 貼上", "📋 Paste from Excel", "📋 Excel から貼り付け");

    public static string PasteTip =>
        P("將剪貼簿表格依目前顯示欄位順序貼入（Ctrl+V）",
          "Paste the clipboard table in the order of the visible columns (Ctrl+V)",
          "クリップボードの表を表示中の列順で貼り付け（Ctrl+V）");

    public static string FilterLabel => P("🔍 篩選元件：", "🔍 Filter elements:", "🔍 要素の絞込み：");

    public static string FilterTip =>
        P("輸入代號、名稱或屬性值即時篩選", "Type an ID, name or property value to filter", "ID・名前・属性値を入力して絞り込み");

    public static string SelectVisibleRows => P("全選顯示列", "Select visible rows", "表示行をすべて選択");

    /// <summary>
    /// The count is only inserted into the label, so the wording is the same when it is zero.
    /// </summary>
    public static string OnlySelected(int count) =>
        P($"🎯 僅顯示已選取項目（{count} 筆）", $"🎯 Show selected only ({count})", $"🎯 選択項目のみ表示（{count} 件）");

    public static string OnlySelectedTip =>
        P("切換只列出剛才於地圖框選／多選之元件，或列出全部同類元件",
          "Toggle between listing only the elements just box-selected or multi-selected on the map and listing all elements of this type",
          "地図で範囲選択・複数選択した要素のみを表示するか、同種要素をすべて表示するかを切り替えます");

    // ===== 批次改值 / 按鈕 =====

    public static string BatchLabel => P("⚡ 批次改值：", "⚡ Batch edit:", "⚡ 一括変更：");
    public static string FieldLabel => P("欄位", "Field", "項目");
    public static string OpSet => P("= 設為定值", "= Set", "= 値を設定");
    public static string OpAdd => P("+ 加上增量", "+ Add", "+ 加算");
    public static string OpScale => P("× 乘以倍率", "× Multiply", "× 乗算");
    public static string BoolEnabled => P("啟用（是）", "Enabled (yes)", "有効（はい）");
    public static string ApplyToSelection => P("套用至選取列（未選則套用全部顯示列）", "Apply to selected rows (all visible rows if none selected)", "選択行に適用（未選択時は表示行すべて）");
    public static string ConfirmPaste => P("✓ 確認貼入草稿", "✓ Confirm paste into draft", "✓ 下書きへの貼り付けを確定");
    public static string CancelPaste => P("✕ 取消", "✕ Cancel", "✕ キャンセル");
    public static string DiscardEdits => P("↺ 放棄未套用修改", "↺ Discard unapplied edits", "↺ 未適用の変更を破棄");
    public static string CancelButton => P("取消", "Cancel", "キャンセル");
    public static string ApplyChanges => P("✓ 套用變更（單步 Ctrl+Z 可復原）", "✓ Apply changes (one Ctrl+Z undoes)", "✓ 変更を適用（Ctrl+Z 1 回で元に戻せます）");

    /// <summary>
    /// Count and element sit in different places per language: English reads "Batch-updated 5
    /// field(s) of Pipe", while Chinese puts the element before the count.
    /// </summary>
    public static string Committed(string element, int count) =>
        P($"已自屬性總表批次更新 {element} 共 {count} 處欄位（按 Ctrl+Z 可單步復原）",
          $"Batch-updated {count} field(s) of {element} from the property table (press Ctrl+Z to undo in one step)",
          $"属性一覧から {element} の {count} 項目を一括更新しました（Ctrl+Z で一度に元に戻せます）");

    /// <summary>
    /// Built by plain concatenation. The English and Japanese forms add a space after the element
    /// and the Chinese form does not, so "Pipe" gives "Pipe ID / name".
    /// </summary>
    public static string IdNameColumn(string element) =>
        P(element + "代號／名稱", element + " ID / name", element + " ID／名前");

    /// <summary>
    /// Starts with " · ", so the text reads as a continuation when placed after other status text;
    /// Interpolated and the two sort messages below follow the same pattern.
    /// </summary>
    public static string BatchApplied(int rows) =>
        P($" · 剛套用批次修改 {rows} 列", $" · Batch edit applied to {rows} row(s)", $" · 一括変更を {rows} 行に適用しました");

    public static string UndoStep(string element) =>
        P("批次修改" + element + "屬性總表", "Batch edit of the " + element + " property table", element + " 属性一覧の一括変更");

    /// <summary>
    /// IsIdNameHeader accepts three forms, whatever the current language: the Chinese substring
    /// "代號", the English "ID / Name" with case ignored, and the Japanese full-width-slash form
    /// matched exactly. These cover this header and also IdNameColumn. The English "Pipe ID / name"
    /// matches only because case is ignored, and the Japanese form depends on the full-width "／". A
    /// null header throws, because Contains is called on it.
    /// </summary>
    public static string TsvIdNameHeader => P("代號／名稱", "ID / Name", "ID／名前");

    /// <summary>TSV 表頭是否屬於「代號／名稱」欄（新舊語系皆可辨識，供反向對齊）。</summary>
    public static bool IsIdNameHeader(string header) =>
        header.Contains("代號") || header.Contains("ID / Name", StringComparison.OrdinalIgnoreCase)
        || header.Contains("ID／名前", StringComparison.Ordinal);

    public static string HeaderAligned(string names) =>
        P("智慧標題對齊（" + names + "）", "Matched by header (" + names + ")", "見出しで対応付け（" + names + "）");

    public static string ColumnOrderAligned => P("依目前顯示欄位順序對齊", "Aligned to the visible column order", "表示中の列順で対応付け");

    /// <summary>
    /// English uses a comma plus a space, while Chinese and Japanese use the single ideographic
    /// comma, which carries its own spacing.
    /// </summary>
    public static string ListSeparator => P("、", ", ", "、");

    public static string NothingToPaste =>
        P("剪貼簿未能解析出可對齊之有效資料列。", "No valid rows could be parsed from the clipboard.", "クリップボードから対応付け可能な有効行を解析できませんでした。");

    /// <summary>
    /// The mapping string is appended unchanged after the row and cell counts.
    /// </summary>
    public static string PastePreview(int rows, int cells, string mapping) =>
        P($"📋 貼上預覽：預計覆寫 {rows} 列（共 {cells} 格） · {mapping}",
          $"📋 Paste preview: {rows} row(s) ({cells} cell(s)) will be overwritten · {mapping}",
          $"📋 貼り付けプレビュー：{rows} 行（計 {cells} セル）を上書き予定 · {mapping}");

    public static string PasteConfirmed(int cells) =>
        P($"已確認貼入 {cells} 格資料（確認無誤後請按右下角「套用變更」，單步 Ctrl+Z 可復原）。",
          $"Pasted {cells} cell(s) into the draft. After checking, press \"Apply changes\" at the bottom right (one Ctrl+Z undoes).",
          $"{cells} セルを貼り付けました（確認後、右下の「変更を適用」を押してください。Ctrl+Z 1 回で元に戻せます）。");

    public static string Copied => P("已複製屬性總表至剪貼簿（可直接貼入 Excel）。", "Copied the property table to the clipboard (ready to paste into Excel).", "属性一覧をクリップボードにコピーしました（Excel にそのまま貼り付けできます）。");

    /// <summary>
    /// The error text is appended unchanged after a localised prefix, so it stays in whatever
    /// language it was produced in.
    /// </summary>
    public static string CopyFailed(string error) =>
        P("複製失敗：" + error, "Copy failed: " + error, "コピーに失敗しました：" + error);

    public static string PasteFailed(string error) =>
        P("貼上失敗：" + error, "Paste failed: " + error, "貼り付けに失敗しました：" + error);

    // ===== 右鍵選單 =====

    public static string MenuTolerantPaste => P("📋 從剪貼簿容錯貼上並預覽（Ctrl+V）", "📋 Tolerant paste from clipboard with preview (Ctrl+V)", "📋 クリップボードから柔軟に貼り付けてプレビュー（Ctrl+V）");
    public static string MenuColumnHeader(string header) =>
        P("⚡ 整欄運算 — 欄位：【" + header + "】", "⚡ Column operations — field: [" + header + "]", "⚡ 列全体の演算 — 項目：【" + header + "】");
    public static string MenuAddConstant(string header) =>
        P("➕ ① 整欄加上／減去常數（" + header + " ± Δ）…", "➕ ① Add or subtract a constant (" + header + " ± Δ)…", "➕ ① 列全体に定数を加減（" + header + " ± Δ）…");
    public static string AddConstantTitle => P("整欄加減常數", "Add or Subtract a Constant", "定数の加減");
    /// <summary>
    /// Only the English prompt tells the user that a negative value subtracts; the Chinese and
    /// Japanese prompts just ask for the constant to add or subtract.
    /// </summary>
    public static string AddConstantPrompt(string header) =>
        P("請輸入【" + header + "】欲加減之常數：", "Enter the constant to add to [" + header + "] (negative to subtract):", "【" + header + "】に加減する定数を入力してください：");
    /// <summary>
    /// U+FE0F after ✖ is the Unicode variation selector that requests emoji rather than text
    /// presentation of the symbol.
    /// </summary>
    public static string MenuScale(string header) =>
        P("✖\uFE0F ② 整欄乘以比例係數（" + header + " × k）…", "✖\uFE0F ② Multiply by a factor (" + header + " × k)…", "✖\uFE0F ② 列全体に係数を乗算（" + header + " × k）…");
    public static string ScaleTitle => P("整欄乘比例係數", "Multiply by a Factor", "係数の乗算");
    public static string ScalePrompt(string header) =>
        P("請輸入【" + header + "】欲乘上之比例係數：", "Enter the factor to multiply [" + header + "] by:", "【" + header + "】に乗じる係数を入力してください：");
    public static string MenuInterpolate(string header) =>
        P("📈 ③ 缺漏儲存格線性內插補值（" + header + "）", "📈 ③ Fill missing cells by linear interpolation (" + header + ")", "📈 ③ 欠損セルを線形補間で補完（" + header + "）");
    public static string Interpolated(int cells) =>
        P($" · 已線性內插補齊 {cells} 格", $" · Filled {cells} cell(s) by linear interpolation", $" · 線形補間で {cells} セルを補完しました");
    public static string MenuSort(string header) =>
        P("🔢 ④ 依「" + header + "」遞增排序顯示並檢查重複值", "🔢 ④ Sort ascending by \"" + header + "\" and check for duplicates", "🔢 ④ 「" + header + "」で昇順に並べ替えて重複を確認");
    /// <summary>
    /// SortedNoDuplicates below is a separate wording that carries no count.
    /// </summary>
    public static string SortedWithDuplicates(int count) =>
        P($" · 已遞增排序（發現 {count} 筆重複數值）", $" · Sorted ascending ({count} duplicate value(s) found)", $" · 昇順に並べ替えました（重複値 {count} 件）");
    public static string SortedNoDuplicates => P(" · 已遞增排序（無重複數值）", " · Sorted ascending (no duplicate values)", " · 昇順に並べ替えました（重複値なし）");
    public static string MenuSmartPaste => P("📋 智慧容錯貼上並預覽對齊（Ctrl+V）", "📋 Smart paste with alignment preview (Ctrl+V)", "📋 スマート貼り付け（対応付けをプレビュー、Ctrl+V）");

    // ===== 摘要列 =====

    public static string Summary(int visible, int total, int shownCols, int cols, int selected, int dirty) =>
        P($"顯示 {visible}／{total} 項元件 · 欄位 {shownCols}／{cols} 欄 · 已選取 {selected} 列 · 待套用修改 {dirty} 處",
          $"Showing {visible} of {total} elements · {shownCols} of {cols} columns · {selected} row(s) selected · {dirty} pending edit(s)",
          $"表示 {visible}／{total} 要素 · 列 {shownCols}／{cols} · 選択 {selected} 行 · 未適用の変更 {dirty} 件");
}
