/*
 * Supplies the display text for the add-element dialog. Each member passes a Chinese, an English
 * and a Japanese variant through the private helper P to UiI18n.Pick. Members that take parameters
 * splice the caller's values into all three variants before the choice is made, so each argument
 * is formatted three times per call. The class holds no state, and every property is evaluated
 * again on each access.
 */
namespace HydroStudio;

/// <summary>新增元件對話框（含常用參數範本、參考元件）與新建專案鼠鍵圖的顯示用語（依介面語言切換）。</summary>
internal static class NewElementText
{
    /// <summary>
    /// Takes the texts in a fixed positional order: Chinese, English, Japanese. Swapping two
    /// arguments in any member would show the wrong language, and the compiler would not catch it.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>由地圖繪製帶入時點數欄位的說明。</summary>
    public static string FromMapDrawing(string items) => P(
        "由地圖繪製帶入：" + items, "From map drawing: " + items, "地図の作図から取り込み：" + items);

    /// <summary>依附來源只讀欄位的項目文字，如「TC_bot（渠底計算圖 curve2）」。</summary>
    public static string FixedItem(string label, string value) => P(
        label + "（" + value + "）", label + " (" + value + ")", label + "（" + value + "）");

    /// <summary>由地圖繪製帶入時點數欄位的標示，如「3 點」。</summary>
    public static string PointCount(int count) => P(
        count + " 點", count + " points", count + " 点");

    /// <summary>選單延伸說明中項目之間的分隔。</summary>
    public static string ListSeparator => P("、", ", ", "、");

    public static string RequiredFields => P("必填欄位", "Required fields", "必須項目");

    public static string NoTemplate => P(
        "（不參考）", "(no reference)", "（参照しない）");

    public static string TemplateHeading => P(
        "其餘欄位取自參考元件",
        "Other fields from reference",
        "その他の項目は参照要素から取得");

    public static string TemplateHint => P(
        "勾選者帶入新元件（可改值）；高程類因位置而異，預設不勾選。新增後皆可於參數面板調整。",
        "Checked fields are copied to the new element (values can be edited). Elevation fields depend on location and are unchecked by default. Everything can be adjusted in the parameter panel after adding.",
        "チェックした項目を新しい要素に取り込みます（値は変更可）。標高系の項目は位置により異なるため既定ではチェックしません。追加後はパラメータパネルで調整できます。");

    public static string ForceAddButton => P(
        "仍要新增", "Add anyway", "このまま追加");

    public static string ForceAddTip => P(
        "不依檢查結果補填，新增後於參數面板補填（計算時會再提示）",
        "Add without filling in the fields from the check; fill them in later in the parameter panel (the calculation will remind you)",
        "チェック結果に基づく補完をせずに追加し、後でパラメータパネルで入力します（計算時に再度通知されます）");

    public static string AddButton => P("新增", "Add", "追加");

    public static string CancelButton => P("取消", "Cancel", "キャンセル");

    public static string RequiredByChoice(string label) => P(
        label + "（所選選項需要）", label + " (required by the selected option)", label + "（選択した項目で必要）");

    /// <summary>
    /// Only the axis letter differs between this tip and NorthingTip. The coordinate-system label
    /// TWD97 is identical in all three languages.
    /// </summary>
    public static string EastingTip => P("E（TWD97）", "E (TWD97)", "E（TWD97）");

    public static string NorthingTip => P("N（TWD97）", "N (TWD97)", "N（TWD97）");

    /// <summary>
    /// The format wording "x, y" matches the text NotXY reports for a malformed line, so the two
    /// should change together.
    /// </summary>
    public static string OnePointPerLine => P(
        "每行一點：x, y", "One point per line: x, y", "1 行に 1 点：x, y");

    public static string CommaSeparated => P(
        "以逗號分隔", "Comma-separated", "カンマ区切り");

    public static string CommaSeparatedHint => P(
        "以逗號分隔（如歷線各時距之值）", "Comma-separated (for example, the value of each hydrograph time step)", "カンマ区切り（ハイドログラフの各時間ステップの値など）");

    public static string NoOtherFields => P(
        "（不帶入其他欄位）", "(no other fields copied)", "（その他の項目は取り込みません）");

    /// <summary>
    /// The English variant begins with a space, while the Chinese and Japanese ones begin with a
    /// full-width parenthesis. Because of this, appending it directly after a label reads correctly
    /// in each language.
    /// </summary>
    public static string ElevationSuffix => P(
        "（高程，依位置另填）", " (elevation; enter for the location)", "（標高。位置に応じて入力）");

    public static string TemplateHasNoFields => P(
        "（參考元件無其他欄位）", "(the reference element has no other fields)", "（参照要素にその他の項目はありません）");

    public static string ExtraFieldsHeading => P(
        "補填欄位（檢查訊息所提；空白者不寫入）",
        "Fields to fill in (mentioned by the check; blank ones are not written)",
        "補完項目（チェックで指摘されたもの。空欄は書き込みません）");

    public static string Yes => P("是", "Yes", "はい");
    public static string No => P("否", "No", "いいえ");
    public static string NotFilled => P("（未填）", "(not set)", "（未入力）");
    public static string Checking => P(
        "檢查設定中…", "Checking settings…", "設定を確認中…");

    /// <summary>
    /// Chooses the message by added: zero or any negative count gives the edit-or-add-anyway
    /// advice, and a positive count reports the fields already added or checked. For example, added
    /// = 3 gives "Added or checked 3 related field(s); fill them in and press "Add" again." Both
    /// messages put error first, then a newline, so the guidance always starts on its own line.
    /// </summary>
    public static string CheckFailed(string error, int added) => added <= 0
        ? P("設定檢查：" + error + "\n可修改上列欄位後再按「新增」，或「仍要新增」後於參數面板補填。",
            "Settings check: " + error + "\nEdit the fields above and press \"Add\" again, or choose \"Add anyway\" and fill them in later in the parameter panel.",
            "設定チェック：" + error + "\n上の項目を修正して再度「追加」を押すか、「このまま追加」を選んで後でパラメータパネルで入力してください。")
        : P($"設定檢查：{error}\n已加入或勾選 {added} 個相關欄位，填寫後再按「新增」。",
            $"Settings check: {error}\nAdded or checked {added} related field(s); fill them in and press \"Add\" again.",
            $"設定チェック：{error}\n関連する {added} 項目を追加またはチェックしました。入力してから再度「追加」を押してください。");

    // 輸入格式錯誤（訊息前綴的欄位名稱即設定檔中的欄位名，不翻譯）
    public static string MustBeNumber(string key) => P(
        key + " 需為數值", key + " must be a number", key + " は数値で入力してください");
    /// <summary>
    /// The E, N order in this message matches the order of EastingTip and NorthingTip.
    /// </summary>
    public static string MustBeCoordinates(string key) => P(
        key + " 需為座標 E、N", key + " must be coordinates E, N", key + " は座標 E、N で入力してください");
    /// <summary>
    /// min is inserted as given, so min = 2 reads "needs at least 2 points". English keeps the
    /// plural "points" even when min is 1.
    /// </summary>
    public static string AtLeastPoints(string key, int min) => P(
        $"{key} 至少需 {min} 點", $"{key} needs at least {min} points", $"{key} には {min} 点以上が必要です");
    public static string AtLeastOneValue(string key) => P(
        key + " 至少需 1 個值", key + " needs at least 1 value", key + " には 1 つ以上の値が必要です");
    public static string MustNotBeEmpty(string key) => P(
        key + " 不可空白", key + " must not be empty", key + " は空欄にできません");
    /// <summary>
    /// line is quoted in full-width corner brackets in Chinese and Japanese and in straight double
    /// quotes in English. An empty line therefore still shows as an empty pair of quotes.
    /// </summary>
    public static string NotXY(string key, string line) => P(
        key + "：「" + line + "」不是 x, y",
        key + ": \"" + line + "\" is not x, y",
        key + "：「" + line + "」は x, y の形式ではありません");
    public static string NotNumber(string key, string text) => P(
        key + "：「" + text + "」不是數值",
        key + ": \"" + text + "\" is not a number",
        key + "：「" + text + "」は数値ではありません");
}
