/*
 * Supplies every user-visible string for the CAD custom layer-name mapping feature: the
 * parameter-list row, status and error messages, and the mapping dialog. Each member builds a
 * Chinese, English and Japanese text and returns whatever UiI18n.Pick selects among them. Because
 * the members are expression-bodied, the three texts are rebuilt and picked again on every access,
 * so nothing is cached between reads. Members that take arguments splice the caller's count, error
 * or layer text into all three variants as-is, without escaping or translating it.
 */
namespace HydroStudio;

// CAD 自訂圖層名稱（cad.layer_names）：對照表編輯；內部圖層清單取自上次計算產出之 DXF。
internal static class CadLayerText
{
    /// <summary>
    /// Short private alias so each member passes its three variants in the fixed order Chinese,
    /// English, Japanese; since all three are plain strings, swapped arguments would compile and
    /// silently show the wrong language.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);
    // Params 列（CAD 匯出參數清冊）
    public static string ActionLabel(int count) =>
        P($"自訂圖層名稱（內部 → 輸出）：{count} 筆", $"Custom layer names (internal → output): {count}", $"カスタム画層名（内部 → 出力）：{count} 件");
    public static string ActionButton =>
        P("編輯對照表…", "Edit mapping…", "対応表を編集…");
    /// <summary>
    /// The same naming limits are spelled out here, in BadOutputName and in DialogIntro, so
    /// changing the allowed characters or the length means editing all three members in every
    /// language.
    /// </summary>
    public static string ActionNote =>
        P("於命名標準之後套用；輸出名稱限英數、「-」「_」「$」，31 字元內（DXF R12）。內部圖層清單取自上次計算之 DXF 輸出；命名標準非 internal 或有自訂名稱時另輸出 cad_layers.csv（對照與依據）。",
          "Applied after the naming standard. Output names may contain only letters, digits, \"-\", \"_\" and \"$\", up to 31 characters (DXF R12). The internal layer list is taken from the DXF output of the last run; when the naming standard is not internal or custom names exist, cad_layers.csv (mapping and basis) is also exported.",
          "命名基準の後に適用します。出力名は英数字と「-」「_」「$」のみ、31 文字以内です（DXF R12）。内部画層の一覧は前回計算の DXF 出力から取得します。命名基準が internal 以外、またはカスタム名がある場合は cad_layers.csv（対応と根拠）も出力します。");
    public static string SourceNoResults =>
        P("尚無計算結果", "no calculation results yet", "計算結果がまだありません");
    /// <summary>
    /// The error text is appended after the localized prefix unchanged, so it stays in whatever
    /// language the caller produced it in.
    /// </summary>
    public static string SourceExportFailed(string error) =>
        P("無法輸出上次計算結果：" + error, "could not export the last run: " + error, "前回の計算結果を出力できません：" + error);
    public static string SourceCsv =>
        P("上次計算之 cad_layers.csv", "cad_layers.csv from the last run", "前回計算の cad_layers.csv");
    public static string SourceDxf(int files) =>
        P($"上次計算之 DXF（{files} 檔）", $"DXF from the last run ({files} file(s))", $"前回計算の DXF（{files} ファイル）");
    public static string SourceReadFailed(string error) =>
        P("讀取 DXF 失敗：" + error, "failed to read DXF: " + error, "DXF の読み込みに失敗しました：" + error);
    /// <summary>
    /// Quotes the rejected name with corner brackets in Chinese and Japanese but with ASCII double
    /// quotes in English; for example, layer L and name a b give L → "a b": output names may
    /// contain only ... in English.
    /// </summary>
    public static string BadOutputName(string layer, string name) =>
        P(layer + " → 「" + name + "」：輸出名稱限英數、「-」「_」「$」，1～31 字元（DXF R12）",
          layer + " → \"" + name + "\": output names may contain only letters, digits, \"-\", \"_\" and \"$\", 1–31 characters (DXF R12)",
          layer + " → 「" + name + "」：出力名は英数字と「-」「_」「$」のみ、1～31 文字です（DXF R12）");
    public static string UnknownLayer(string layer) =>
        P(layer + "：不在上次輸出之 DXF 圖層中（須為本程式之內部圖層，否則計算時報錯）",
          layer + ": not among the DXF layers of the last export (must be an internal layer of this program, otherwise the calculation reports an error)",
          layer + "：前回出力の DXF 画層にありません（本プログラムの内部画層である必要があります。そうでない場合は計算時にエラーになります）");
    /// <summary>
    /// The layers argument is inserted as one string, so a caller listing several layers has to
    /// join them first; ListSeparator holds the per-language punctuation for that.
    /// </summary>
    public static string SharedOutputName(string name, string layers) =>
        P($"輸出名稱「{name}」由 {layers} 共用（將合併為同一圖層）",
          $"Output name \"{name}\" is shared by {layers} (they will be merged into one layer)",
          $"出力名「{name}」は {layers} で共用されています（同じ画層に統合されます）");
    /// <summary>
    /// Full-width enumeration comma for Chinese and Japanese, comma plus space for English;
    /// ErrorSeparator below follows the same split with semicolons.
    /// </summary>
    public static string ListSeparator =>
        P("、", ", ", "、");
    public static string ReadingLayers =>
        P("讀取上次計算之 DXF 圖層…", "Reading DXF layers from the last run…", "前回計算の DXF 画層を読み込み中…");
    /// <summary>
    /// Wraps the source text in full-width parentheses for Chinese and Japanese and ASCII ones for
    /// English; for example, count 12 gives "12 internal layer(s) (...)" in English.
    /// </summary>
    public static string LayersFound(int count, string source) =>
        P($"內部圖層 {count} 個（{source}）", $"{count} internal layer(s) ({source})", $"内部画層 {count} 件（{source}）");
    public static string NoLayers(string source) =>
        P("未取得內部圖層清單（" + source + "）；可手動輸入內部名稱",
          "No internal layer list available (" + source + "); you can enter internal names manually",
          "内部画層の一覧を取得できませんでした（" + source + "）。内部名を手入力できます");
    public static string NamesInvalid(string errors) =>
        P("圖層名稱不符：" + errors, "Invalid layer names: " + errors, "画層名が不正です：" + errors);
    public static string WriteFailed(string error) =>
        P("寫入圖層名稱失敗：" + error, "Failed to write layer names: " + error, "画層名の書き込みに失敗しました：" + error);
    public static string UndoStep(int count) =>
        P($"CAD 自訂圖層名稱（{count} 筆）", $"CAD custom layer names ({count})", $"CAD カスタム画層名（{count} 件）");
    /// <summary>
    /// The table name [cad.layer_names] and the key hints Ctrl+Z and F5 stay literal in all three
    /// languages and are not translated.
    /// </summary>
    public static string Written(int count) =>
        P($"已寫入 [cad.layer_names] {count} 筆（結構變更；Ctrl+Z 復原、F5 重算；輸出含 cad_layers.csv 對照）",
          $"Wrote {count} layer name(s) to [cad.layer_names] (structural change; Ctrl+Z to undo, F5 to recalculate; the export includes the cad_layers.csv mapping)",
          $"[cad.layer_names] に {count} 件書き込みました（構造変更。Ctrl+Z で元に戻す、F5 で再計算。出力に cad_layers.csv の対応表を含みます）");
    public static string ErrorSeparator =>
        P("；", "; ", "；");
    // 對話框
    public static string DialogTitle =>
        P("CAD 自訂圖層名稱（[cad.layer_names]）", "CAD Custom Layer Names ([cad.layer_names])", "CAD カスタム画層名（[cad.layer_names]）");
    public static string NotInLastDxf =>
        P("（不在上次輸出之 DXF）", "(not in the last exported DXF)", "（前回出力の DXF にありません）");
    /// <summary>
    /// Unlike the Chinese and English sentences, the Japanese variant puts the source after a colon
    /// label rather than inside the sentence.
    /// </summary>
    public static string DialogIntro(string source) =>
        P("內部圖層取自" + source + "。於「自訂輸出名稱」填入者改用該名稱（優先於命名標準）；留空者不自訂。輸出名稱限英數、「-」「_」「$」，31 字元內（DXF R12）。",
          "Internal layers are taken from " + source + ". Layers with a value in \"Custom output name\" use that name (taking precedence over the naming standard); blank ones are not customized. Output names may contain only letters, digits, \"-\", \"_\" and \"$\", up to 31 characters (DXF R12).",
          "内部画層の取得元：" + source + "。「カスタム出力名」に入力した画層はその名前を使用します（命名基準より優先）。空欄の画層はカスタマイズしません。出力名は英数字と「-」「_」「$」のみ、31 文字以内です（DXF R12）。");
    public static string ColInternal =>
        P("內部圖層", "Internal layer", "内部画層");
    public static string ColDescription =>
        P("說明", "Description", "説明");
    public static string ColCustom =>
        P("自訂輸出名稱", "Custom output name", "カスタム出力名");
    public static string OtherLayerTip =>
        P("其他內部圖層名稱（須為本程式之圖層）", "Another internal layer name (must be a layer of this program)", "その他の内部画層名（本プログラムの画層である必要があります）");
    public static string AddLayerButton =>
        P("加入內部圖層", "Add internal layer", "内部画層を追加");
    public static string OtherLayerLabel =>
        P("其他內部圖層：", "Other internal layer:", "その他の内部画層：");
    public static string WriteButton =>
        P("寫入", "Apply", "書き込む");
    public static string CancelButton =>
        P("取消", "Cancel", "キャンセル");
}
