/*
 * Supplies the display text for the template manager, the pack export dialog and the
 * import-and-merge dialog, plus the shown names of built-in templates. Most members pass three
 * language variants through P to UiI18n.Pick. DisplayName and DisplaySaved instead map a stored
 * Chinese value to the form shown on screen, leaving the stored value itself unchanged. The only
 * state is the read-only BuiltinNames table, which DisplayName consults. Merged and PackSummary
 * assemble multi-part reports from counts and pack metadata supplied by the caller.
 */
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>常用參數範本／團隊標準範本包的顯示用語（依介面語言切換）。
/// 範本項目名稱是以當時語言自動命名的（例：「工程顧問團隊」「台灣常見紅土礫石層（台地洪積層）」），
/// 這裡集中處理其對外顯示的樣子，方便日後翻譯。</summary>
internal static class PresetText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Maps each built-in template's stored Chinese name to its English and Japanese display names.
    /// There are nine entries: four strata, two retaining walls, two U-ditches and one box culvert.
    /// Keys must match the stored name exactly, including full-width parentheses and the × sign,
    /// because the default string comparer is ordinal. A built-in name with no entry here shows in
    /// Chinese in every language.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> BuiltinNames = new()
    {
        ["台灣常見紅土礫石層（台地洪積層）"] = ("Taiwan common laterite gravel layer (terrace diluvium)", "台湾の代表的な紅土礫層（台地洪積層）"),
        ["台灣常見砂頁岩互層（西部麓山帶）"] = ("Taiwan common sandstone-shale alternation (Western Foothills)", "台湾の代表的な砂岩頁岩互層（西部麓山帯）"),
        ["台灣常見風化塊狀砂岩基盤"] = ("Taiwan common weathered massive sandstone bedrock", "台湾の代表的な風化塊状砂岩基盤"),
        ["台灣常見坡積崩積土層"] = ("Taiwan common colluvium layer", "台湾の代表的な崖錐・崩積土層"),
        ["台灣標準 RC 懸臂式擋土牆（H=4.0m）"] = ("Taiwan standard RC cantilever retaining wall (H=4.0m)", "台湾標準 RC 片持ち式擁壁（H=4.0m）"),
        ["台灣標準混凝土重力式擋土牆（H=2.5m）"] = ("Taiwan standard concrete gravity retaining wall (H=2.5m)", "台湾標準 コンクリート重力式擁壁（H=2.5m）"),
        ["台灣標準矩形混凝土 U型溝（60×70cm）"] = ("Taiwan standard rectangular concrete U-ditch (60×70cm)", "台湾標準 矩形コンクリート U 型側溝（60×70cm）"),
        ["台灣標準矩形混凝土 U型溝（80×90cm 主幹溝）"] = ("Taiwan standard rectangular concrete U-ditch (80×90cm trunk ditch)", "台湾標準 矩形コンクリート U 型側溝（80×90cm 幹線）"),
        ["台灣標準單孔 RC 箱涵（1.5×1.5m）"] = ("Taiwan standard single-cell RC box culvert (1.5×1.5m)", "台湾標準 単連 RC ボックスカルバート（1.5×1.5m）"),
    };

    /// <summary>列表上顯示的名稱：內建標準範本於英文／日文介面改顯示翻譯名（檔案內仍存原始名稱）。
    /// 其餘（團隊匯入的範本、設計參考相對路徑）原樣顯示。</summary>
    public static string DisplayName(string name)
    {
        // Under the Chinese interface the lookup is skipped entirely. Otherwise only an exact key
        // hit is translated, and any other name is returned as is.
        if (UiI18n.IsZh || !BuiltinNames.TryGetValue(name, out var t)) return name;
        // Whenever IsZh and IsEn are both false, this falls through to the Japanese name.
        return UiI18n.IsEn ? t.En : t.Ja;
    }

    /// <summary>匯入紀錄中「保存於」的顯示（內建台灣標準含語言相關名稱）。</summary>
    public static string DisplaySaved(string saved) => saved == "內建台灣標準"
        ? P("內建台灣標準", "Built-in Taiwan standard", "内蔵の台湾標準")
        : saved;

    /// <summary>新建空白範本包時預設的顧問團隊名稱。</summary>
    public static string DefaultTeamName =>
        P("工程顧問團隊", "Engineering consultancy team", "建設コンサルタントチーム");

    /// <summary>匯入團隊標準範本包（.hyteam.json）時指定檔案錯誤的提示。</summary>
    public static string InvalidPackFile =>
        P("範本包檔案並非合法的 JSON 物件格式。","The template pack file is not a valid JSON object.","テンプレートパックのファイルが有効な JSON オブジェクトではありません。");

    /// <summary>匯出時若顧問團隊名稱為空的預設值。</summary>
    public static string UnnamedTeam =>
        P("未命名顧問團隊", "Unnamed consultancy team", "名称未設定のチーム");

    /// <summary>匯出時若建立者為空的預設值。</summary>
    public static string UnknownAuthor =>
        P("未知建立者", "Unknown author", "作成者不明");

    public static string ManagerTitle => P(
        "我的常用範本與團隊標準範本包",
        "My Templates & Team Template Packs",
        "マイテンプレートとチーム標準テンプレートパック");

    /// <summary>
    /// path is appended unchanged after the trailing colon in each variant, so a long path never
    /// splits the sentence.
    /// </summary>
    public static string ManagerIntro(string path) => P(
        "於參數面板元件列按「⭐ 範本」儲存；新增同類元件時於「參考元件」選單選用（⭐ 開頭）。可匯出顧問公司團隊標準範本包（.hyteam.json）供全團隊共享一致之地層、擋土牆與排水溝涵標準參數。儲存位置："
            + path,
        "Save templates with \"⭐ Template\" on an element row in the parameter panel, and pick them from the \"Reference element\" list (marked ⭐) when adding an element of the same type. Export a team template pack (.hyteam.json) so the whole team shares consistent standard parameters for strata, retaining walls, ditches and culverts. Stored at: "
            + path,
        "パラメータパネルの要素行で「⭐ テンプレート」を押して保存し、同種の要素を追加するときに「参照要素」の一覧（⭐ 印）から選びます。チーム標準テンプレートパック（.hyteam.json）を出力すると、地層・擁壁・排水路・カルバートの標準パラメータをチーム全体で共有できます。保存場所："
            + path);

    public static string ExportPackButton => P(
        "📤 匯出團隊標準範本包（.hyteam.json）", "📤 Export team template pack (.hyteam.json)", "📤 チーム標準テンプレートパックを出力（.hyteam.json）");

    public static string ExportPackTip => P(
        "將目前所有常用元件範本連同團隊名稱、版本號與建立者資訊打包匯出為 .hyteam.json",
        "Package all current element templates with the team name, version and author into a .hyteam.json file",
        "現在のすべての要素テンプレートを、チーム名・バージョン・作成者情報とともに .hyteam.json として出力します");

    public static string ImportPackButton => P(
        "📥 匯入合併團隊標準範本包", "📥 Import and merge a team template pack", "📥 チーム標準テンプレートパックを取込み・統合");

    public static string ImportPackTip => P(
        "載入團隊共享之 .hyteam.json 範本包，並選擇同名項目要覆蓋或保留本地設定",
        "Load a shared .hyteam.json pack and choose whether items with the same name overwrite or keep your local ones",
        "チームで共有する .hyteam.json パックを読み込み、同名の項目を上書きするかローカル設定を残すかを選びます");

    public static string RestoreBuiltinsButton => P(
        "🔄 補齊台灣標準元件範本", "🔄 Restore Taiwan standard templates", "🔄 台湾標準テンプレートを補充");

    public static string RestoreBuiltinsTip => P(
        "補回內建之台灣工程顧問常用地層、懸臂式擋土牆、U型排水溝與箱涵標準範本（不覆蓋自訂項目）",
        "Add back the built-in Taiwan standard templates for common strata, cantilever retaining walls, U-ditches and box culverts (your own items are not overwritten)",
        "内蔵の台湾標準テンプレート（代表的な地層、片持ち式擁壁、U 型側溝、ボックスカルバート）を補充します（独自の項目は上書きしません）");

    /// <summary>
    /// count is printed as given. English writes "template(s)" so that 1 and 9 read the same way,
    /// while Chinese and Japanese need no plural form.
    /// </summary>
    public static string BuiltinsRestored(int count) => P(
        "已補齊 " + count + " 項內建台灣工程顧問常用標準元件範本。",
        "Restored " + count + " built-in Taiwan standard element template(s).",
        "内蔵の台湾標準要素テンプレートを " + count + " 件補充しました。");

    /// <summary>
    /// States that every built-in template already exists, which is the case where BuiltinsRestored
    /// would have nothing to report.
    /// </summary>
    public static string BuiltinsPresent => P(
        "內建台灣工程顧問常用標準元件範本皆已存在，無須補齊。",
        "All built-in Taiwan standard element templates are already present.",
        "内蔵の台湾標準要素テンプレートはすべて登録済みです。");

    public static string CloseButton => P("關閉", "Close", "閉じる");

    public static string NoTemplates => P("（尚無範本）", "(no templates yet)", "（テンプレートはまだありません）");

    public static string DeleteButton => P("刪除", "Delete", "削除");

    public static string NothingToExport => P(
        "目前尚無任何範本可供匯出，請先儲存或補齊標準範本。",
        "There are no templates to export yet. Save templates or restore the standard ones first.",
        "出力できるテンプレートがありません。先にテンプレートを保存するか、標準テンプレートを補充してください。");

    public static string ExportDialogTitle => P(
        "匯出顧問公司團隊標準範本包", "Export Team Template Pack", "チーム標準テンプレートパックの出力");

    /// <summary>
    /// Uses the file-dialog Filter syntax: description and pattern alternate, separated by "|", and
    /// here there are two pairs. Only the descriptions are translated. The patterns must stay
    /// identical across variants, or the dialog would offer different files in different languages.
    /// </summary>
    public static string ExportFilter => P(
        "HyGeoWorks 團隊標準範本包 (*.hyteam.json)|*.hyteam.json|JSON 檔案 (*.json)|*.json",
        "HyGeoWorks team template pack (*.hyteam.json)|*.hyteam.json|JSON file (*.json)|*.json",
        "HyGeoWorks チーム標準テンプレートパック (*.hyteam.json)|*.hyteam.json|JSON ファイル (*.json)|*.json");

    public static string Exported(int count, string path) => P(
        "已成功匯出團隊標準範本包（共 " + count + " 項元件）至：" + path,
        "Exported the team template pack (" + count + " element template(s)) to: " + path,
        "チーム標準テンプレートパック（" + count + " 件）を出力しました：" + path);

    public static string ExportFailed(string error) => P("匯出團隊標準範本包失敗：" + error,
        "Failed to export the team template pack: " + error,
        "チーム標準テンプレートパックの出力に失敗しました：" + error);

    public static string ImportDialogTitle => P(
        "選擇要匯入合併之團隊標準範本包", "Choose a Team Template Pack to Import and Merge", "取込み・統合するチーム標準テンプレートパックを選択");

    /// <summary>
    /// A single filter entry whose pattern joins two extensions with ";". Here .hyteam.json and
    /// plain .json files appear together, whereas ExportFilter offers them as two separate choices.
    /// </summary>
    public static string ImportFilter => P(
        "HyGeoWorks 團隊標準範本包 (*.hyteam.json;*.json)|*.hyteam.json;*.json",
        "HyGeoWorks team template pack (*.hyteam.json;*.json)|*.hyteam.json;*.json",
        "HyGeoWorks チーム標準テンプレートパック (*.hyteam.json;*.json)|*.hyteam.json;*.json");

    public static string PackEmpty => P(
        "所選範本包內不含任何有效元件範本。",
        "The selected pack contains no valid element templates.",
        "選択したパックに有効な要素テンプレートがありません。");

    /// <summary>
    /// Reports the three merge outcomes in the order added, updated, skipped. version gets a "v"
    /// prefix in every language, so the caller passes the bare number and "1.2" becomes "v1.2". For
    /// example, team "A" with added 4, updated 1 and skipped 2 reads in English as "Merged "A"
    /// (version v1.2, author: …): 4 added, 1 overwritten, 2 kept and skipped."
    /// </summary>
    public static string Merged(string team, string version, string author,
        int added, int updated, int skipped) => P(
        "已合併「" + team + "」（版本 v" + version + "，建立者：" + author + "）：新增 " + added
            + " 項、覆蓋更新 " + updated + " 項、保留略過 " + skipped + " 項。",
        "Merged \"" + team + "\" (version v" + version + ", author: " + author + "): " + added
            + " added, " + updated + " overwritten, " + skipped + " kept and skipped.",
        "「" + team + "」（バージョン v" + version + "、作成者：" + author + "）を統合しました：追加 "
            + added + " 件、上書き更新 " + updated + " 件、保持してスキップ " + skipped + " 件。");

    public static string ImportFailed(string error) => P("匯入團隊標準範本包失敗："
            + error,
        "Failed to import the team template pack: " + error,
        "チーム標準テンプレートパックの取込みに失敗しました：" + error);

    /// <summary>
    /// The default differs per language, so the value it yields depends on the interface language
    /// at the moment it is read.
    /// </summary>
    public static string DefaultTeamDept =>
        P("台灣工程顧問技術部", "Engineering Consultancy Technical Dept.", "建設コンサルタント技術部");

    public static string DefaultPackDescription => P(
        "公司內部水保、水利與大地標準設計元件參數包",
        "In-house standard design element parameters for SWC, hydraulics and geotechnics",
        "社内の水土保持・河川・地盤の標準設計要素パラメータ集");

    public static string ExportInfoTitle => P(
        "匯出團隊標準範本包資訊", "Team Template Pack Details", "チーム標準テンプレートパックの情報");

    public static string TeamNameLabel => P("顧問團隊／公司名稱", "Team / company name", "チーム名／会社名");

    public static string PackVersionLabel => P("範本包版本號", "Pack version", "パックのバージョン");

    public static string AuthorLabel => P("建立者／簽證技師", "Author / certifying engineer", "作成者／認証技師");

    public static string DescriptionLabel => P("版本說明（選填）", "Version notes (optional)", "バージョンの説明（任意）");

    public static string NextChooseLocation => P(
        "下一步：選擇匯出位置", "Next: choose where to export", "次へ：出力先を選択");

    public static string CancelButton => P("取消", "Cancel", "キャンセル");

    /// <summary>
    /// Quotes the exact wording of TeamNameLabel and PackVersionLabel in each language. If those
    /// labels change, this text must change with them.
    /// </summary>
    public static string MissingFieldsMessage => P(
        "請填寫「顧問團隊／公司名稱」與「範本包版本號」。",
        "Please fill in \"Team / company name\" and \"Pack version\".",
        "「チーム名／会社名」と「パックのバージョン」を入力してください。");

    public static string MissingFieldsCaption => P("欄位未填", "Missing fields", "未入力の項目");

    public static string ImportMergeTitle => P(
        "匯入合併團隊標準範本包", "Import and Merge Team Template Pack", "チーム標準テンプレートパックの取込み・統合");

    /// <summary>
    /// Builds a multi-line summary: team, version and author on separate lines, an optional export
    /// time after the author, an optional notes line, and finally the totals. exportedAt and
    /// description are each dropped entirely when null, empty or whitespace, so a pack without
    /// notes shows no notes line. duplicates is shown as a part of total. For example, total 9 with
    /// duplicates 2 gives "Templates: 9 (2 with the same type and name as local items)".
    /// </summary>
    public static string PackSummary(string team, string version, string author,
        string exportedAt, string description, int total, int duplicates) => P(
        "團隊名稱：" + team + "\n版本號碼：v" + version + "\n建立人員：" + author
            + (string.IsNullOrWhiteSpace(exportedAt) ? "" : P("（匯出於 " + exportedAt + "）",
                " (exported " + exportedAt + ")", "（" + exportedAt + " 出力）"))
            + (string.IsNullOrWhiteSpace(description) ? "" : P("\n說明備註：" + description,
                "\nNotes: " + description, "\n説明：" + description))
            + "\n包含範本：共 " + total + " 項（其中與本地同名同種類重複者 "
            + duplicates + " 項）",
        "Team: " + team + "\nVersion: v" + version + "\nAuthor: " + author
            + (string.IsNullOrWhiteSpace(exportedAt) ? "" : " (exported " + exportedAt + ")")
            + (string.IsNullOrWhiteSpace(description) ? "" : "\nNotes: " + description)
            + "\nTemplates: " + total + " (" + duplicates + " with the same type and name as local items)",
        "チーム名：" + team + "\nバージョン：v" + version + "\n作成者：" + author
            + (string.IsNullOrWhiteSpace(exportedAt) ? "" : "（" + exportedAt + " 出力）")
            + (string.IsNullOrWhiteSpace(description) ? "" : "\n説明：" + description)
            + "\n含まれるテンプレート：" + total + " 件（うちローカルと同種・同名の重複 "
            + duplicates + " 件）");

    public static string DuplicateHandling => P(
        "重複項目處理方式：", "How to handle duplicates:", "重複項目の扱い：");

    /// <summary>
    /// The wording of this option matches the "overwritten" count that Merged reports, just as
    /// KeepOption matches the "kept and skipped" count.
    /// </summary>
    public static string OverwriteOption => P(
        "覆蓋既有項目（以團隊標準範本包之最新參數為準）",
        "Overwrite existing items (use the latest parameters from the team pack)",
        "既存の項目を上書き（チームパックの最新パラメータを採用）");

    public static string KeepOption => P(
        "保留本地既有項目（僅匯入新增項目，略過同名重複項）",
        "Keep existing local items (import new items only and skip duplicates)",
        "ローカルの既存項目を保持（新規項目のみ取込み、同名の重複はスキップ）");

    public static string ConfirmImport => P(
        "確認匯入合併", "Import and merge", "取込み・統合を実行");
}
