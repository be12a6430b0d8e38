/*
 * Supplies the fixed user-facing texts for converting imported files into the project, pasting,
 * copying, renaming, adding and deleting table rows, and the parameter panel's hints, undo labels
 * and scenario messages, each in Chinese, English and Japanese. Every member builds its three
 * variants and hands them through P to UiI18n.Pick at the moment of the call, so nothing is cached
 * and each property is re-evaluated on every read. Callers pass names, counts, file names and
 * error messages, which are spliced unchanged into fixed sentences. No state is shared and no call
 * order is required.
 */
using System.Collections.Generic;
using System.Linq;

namespace HydroStudio;

internal static class MwParamText
{
    /// <summary>
    /// Argument order is Chinese, English, Japanese, forwarded to Pick in that order. All three are
    /// evaluated before Pick runs, so any interpolation in every language is built on each call,
    /// not only the one returned.
    /// </summary>
    private static string P(string zh, string en, string ja)
        => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// The list separator for the chosen language: the ideographic comma for Chinese and Japanese,
    /// comma plus space for English.
    /// </summary>
    public static string ListSep => P("、", ", ", "、");

    // === 檔案轉入專案檔「轉入後…」事件紀錄 ===
    public static string ConvertAction
        => P("轉入專案檔", "Convert to project", "プロジェクトへ変換");
    /// <summary>
    /// Notes like this one sit beside a matching label method and describe what the converted data
    /// becomes. They carry no arguments.
    /// </summary>
    public static string PolygonNote
        => P(
            "轉為專案檔座標（取第一個多邊形之外環，同計算採用）後可於表格或地圖「編輯幾何」修改；Shapefile 本身不變，計算結果相同。",
            "After conversion to project file coordinates (the outer ring of the first polygon, as used in the calculation), edit it in the table or with “Edit Geometry” on the map; the Shapefile itself is unchanged and the results are the same.",
            "プロジェクトファイルの座標（計算と同じく最初のポリゴンの外周）に変換すると、表または地図の「形状編集」で修正できます。Shapefile 自体は変更されず、計算結果は同じです。");

    /// <summary>
    /// The files text is inserted verbatim. An empty string yields empty brackets, for example
    /// "Manholes and pipes imported from Shapefile ()".
    /// </summary>
    public static string NetworkImportLabel(string files)
        => P($"Shapefile 匯入之人孔與管線（{files}）",
            $"Manholes and pipes imported from Shapefile ({files})",
            $"Shapefile から取り込んだマンホールと管路（{files}）");
    public static string NetworkImportNote
        => P(
            "轉為專案檔明列之節點與管渠後可逐一編輯、改名、於地圖拖曳；Shapefile 本身不變，計算結果與匯入時相同。",
            "After conversion to nodes and conduits listed in the project file, each can be edited, renamed and dragged on the map; the Shapefile itself is unchanged and the results are the same as when imported.",
            "プロジェクトファイルに明示したノードと管路に変換すると、個別に編集・名前変更し、地図上でドラッグできます。Shapefile 自体は変更されず、計算結果は取込み時と同じです。");

    public static string BuildingsLabel(string files)
        => P($"建物 Shapefile（{files}）", $"Building Shapefile ({files})",
            $"建物 Shapefile（{files}）");
    public static string BuildingsNote
        => P(
            "逐棟轉為專案檔明列之建物（名稱、外環、中庭孔、高度、蓄水比、開口比、屋頂接入節點）後可逐一編輯、於地圖拖曳頂點；Shapefile 本身不變，計算結果相同。",
            "After conversion, building by building, to buildings listed in the project file (name, outer ring, courtyard holes, height, storage ratio, opening ratio, roof connection node), each can be edited and its vertices dragged on the map; the Shapefile itself is unchanged and the results are the same.",
            "建物ごとにプロジェクトファイルの明示建物（名称・外周・中庭の穴・高さ・貯留率・開口率・屋根接続ノード）に変換すると、個別に編集し、地図上で頂点をドラッグできます。Shapefile 自体は変更されず、計算結果は同じです。");

    /// <summary>
    /// Takes a single file name, unlike the plural files parameter of the network, building and
    /// point labels.
    /// </summary>
    public static string SiteLabel(string file)
        => P($"基地範圍 Shapefile（{file}）", $"Site boundary Shapefile ({file})",
            $"敷地範囲 Shapefile（{file}）");

    public static string PointsLabel(string files) => P($"測點（{files}）",
        $"Survey points ({files})", $"測点（{files}）");
    public static string PointsNote
        => P(
            "轉為專案檔之測點表格（x、y、z；順序同計算）後可逐點修改高程、於地圖拖曳位置；檔案本身不變，計算結果相同。",
            "After conversion to the project file's survey point table (x, y, z; same order as in the calculation), edit elevations point by point and drag positions on the map; the file itself is unchanged and the results are the same.",
            "プロジェクトファイルの測点表（x・y・z、計算と同じ順序）に変換すると、点ごとに標高を修正し、地図上で位置をドラッグできます。ファイル自体は変更されず、計算結果は同じです。");

    public static string DesignPointsLabel(string file)
        => P($"設計測點（{file}）", $"Design points ({file})",
            $"計画測点（{file}）");
    public static string DesignPointsNote
        => P(
            "轉為專案檔之設計測點表格後可逐點修改；檔案本身不變，計算結果相同。",
            "After conversion to the project file's design point table, edit the points one by one; the file itself is unchanged and the results are the same.",
            "プロジェクトファイルの計画測点表に変換すると、点ごとに修正できます。ファイル自体は変更されず、計算結果は同じです。");

    public static string RulesFileLabel(string file)
        => P($"操作規則檔（{file}）", $"Control rules file ({file})",
            $"操作規則ファイル（{file}）");
    public static string RulesFileNote
        => P(
            "轉為專案檔內之操作規則（rules）後，節點與連結改名時規則內之引用一併更新（規則存於外部檔者無法改名）；規則檔本身不變，計算結果相同。",
            "After conversion to control rules (rules) inside the project file, references in the rules are updated when nodes and links are renamed (rules kept in an external file cannot be renamed); the rules file itself is unchanged and the results are the same.",
            "プロジェクトファイル内の操作規則（rules）に変換すると、ノードやリンクの名前変更時に規則内の参照も更新されます（外部ファイルの規則は名前変更できません）。規則ファイル自体は変更されず、計算結果は同じです。");

    public static string BoundaryLabel(string file)
        => P($"挖填方計算範圍 Shapefile（{file}）",
            $"Cut/fill boundary Shapefile ({file})",
            $"切盛土計算範囲 Shapefile（{file}）");

    /// <summary>
    /// Both name and file are inserted unchanged. English wraps the zone name in curly quotes,
    /// while Chinese and Japanese use corner brackets.
    /// </summary>
    public static string ZoneLabel(string name, string file)
        => P($"地表分區「{name}」Shapefile（{file}）",
            $"Surface zone “{name}” Shapefile ({file})",
            $"地表区分「{name}」Shapefile（{file}）");

    public static string AreaPoints(int points)
        => P($"{points} 點", $"{points} points", $"{points} 点");
    /// <summary>
    /// The holes clause comes from its own P call and is omitted unless holes is above zero. For
    /// example, (2, 0, 10) gives "2 polygons, 10 points in total", and (2, 1, 10) gives "2
    /// polygons, 1 courtyard holes, 10 points in total". Negative holes are treated like zero.
    /// </summary>
    public static string AreaPolygons(int polygons, int holes, int points)
        => P($"{polygons} 個多邊形", $"{polygons} polygons",
                $"ポリゴン {polygons} 個")
            + (holes > 0 ? P($"、{holes} 個中庭孔", $", {holes} courtyard holes",
                $"、中庭の穴 {holes} 個") : "")
            + P($"，共 {points} 點", $", {points} points in total", $"、計 {points} 点");

    public static string ConvertedNetwork(int nodes, int links)
        => P($"人孔 {nodes} 處、管線 {links} 條", $"{nodes} manholes, {links} pipes",
            $"マンホール {nodes} 箇所、管路 {links} 本");
    public static string ConvertedBuildings(int count)
        => P($"建物 {count} 棟", $"{count} buildings", $"建物 {count} 棟");
    /// <summary>
    /// Takes the area summary as preformatted text rather than counts. English joins it with a
    /// colon and a space, Chinese and Japanese with a plain space. ConvertedSite and ConvertedZone
    /// follow the same pattern.
    /// </summary>
    public static string ConvertedBoundary(string area)
        => P("挖填方計算範圍 " + area, "cut/fill boundary: " + area,
            "切盛土計算範囲 " + area);
    public static string ConvertedPoints(int count)
        => P($"測點 {count} 點", $"{count} survey points", $"測点 {count} 点");
    public static string ConvertedDesignPoints(int count)
        => P($"設計測點 {count} 點", $"{count} design points", $"計画測点 {count} 点");
    public static string ConvertedRules(int count)
        => P($"操作規則 {count} 條", $"{count} control rules", $"操作規則 {count} 件");
    public static string ConvertedSite(string area)
        => P("基地範圍 " + area, "site boundary: " + area,
            "敷地範囲 " + area);
    public static string ConvertedZone(string area)
        => P("地表分區 " + area, "surface zone: " + area,
            "地表区分 " + area);

    /// <summary>
    /// The what text lands between the fixed prefix and the note that the project file is not yet
    /// written. In English, ConvertedBuildings(3) gives "Converted into the project file: 3
    /// buildings; each item can now be edited (…)".
    /// </summary>
    public static string Converted(string what)
        => P("已轉入專案檔：" + what + "，可逐一編輯（尚未寫入專案檔；原 Shapefile／CSV 不變）",
             "Converted into the project file: " + what + "; each item can now be edited (not yet written to the project file; the original Shapefile/CSV is unchanged)",
             "プロジェクトファイルへ変換しました：" + what + "。個別に編集できます（プロジェクトファイルには未反映。元の Shapefile／CSV は変更されません）");
    public static string ConvertFailed(string error)
        => P("無法轉入專案檔：" + error, "Cannot convert into the project file: " + error,
            "プロジェクトファイルへ変換できません：" + error);

    // === 從試算表／文字剪貼簿貼上欄 ===
    public static string ClipboardNoText
        => P("剪貼簿目前無文字數據可貼上。",
            "The clipboard has no text data to paste.",
            "クリップボードに貼り付けられるテキストデータがありません。");
    public static string ClipboardReadFailed(string error)
        => P("無法讀取剪貼簿：" + error, "Cannot read the clipboard: " + error,
            "クリップボードを読み取れません：" + error);
    public static string UndoPasteTable(string label)
        => P("貼上表格 " + label, "Paste table " + label,
            "表の貼り付け " + label);
    /// <summary>
    /// Both numbers are reported as given. The English text ends with advice to copy numeric
    /// columns from Excel.
    /// </summary>
    public static string PasteNoNumbers(int columns, int skipped)
        => P($"剪貼簿內容未能解析出 {columns} 欄數值（略過 {skipped} 列）。請複製 Excel 數值欄後再試。",
            $"Could not read {columns} numeric columns from the clipboard ({skipped} rows skipped). Copy numeric columns from Excel and try again.",
            $"クリップボードの内容から {columns} 列の数値を読み取れませんでした（{skipped} 行をスキップ）。Excel の数値列をコピーしてから再試行してください。");
    /// <summary>欄（DataGrid）由剪貼簿貼上之狀態列字串。</summary>
    public static string Pasted(string label, bool append, int rows, int skipped)
    {
        // The skipped clause appears only when skipped is above zero. The verb depends on append.
        // For example, label "Flow", append true, rows 5 and skipped 2 give "Flow: appended 5
        // rows, 2 header/non-numeric rows skipped automatically (Ctrl+Z to undo)". With skipped 0
        // it reads "Flow: appended 5 rows (Ctrl+Z to undo)".
        var zh = $"{label}：已{(append ? "附加" : "貼上")} {rows} 列"
            + (skipped > 0 ? $"，自動略過表頭／非數值 {skipped} 列" : "") + "（Ctrl+Z 可復原）";
        var en = $"{label}: {(append ? "appended" : "pasted")} {rows} rows"
            + (skipped > 0 ? $", {skipped} header/non-numeric rows skipped automatically" : "")
            + " (Ctrl+Z to undo)";
        // Japanese puts the row count before the verb, and its skipped clause uses full-width
        // brackets rather than a comma.
        var ja = $"{label}：{rows} 行を{(append ? "追加" : "貼り付け")}しました"
            + (skipped > 0 ? $"（見出し・非数値の {skipped} 行は自動でスキップ）" : "")
            + "（Ctrl+Z で元に戻せます）";
        return P(zh, en, ja);
    }

    // === 表格複製／刪除 ===
    public static string TableNoRows(string label)
        => P(label + " 目前無資料列可複製。", label + " has no rows to copy.",
            label + " にはコピーできる行がありません。");
    /// <summary>
    /// The English text places the row count before the label. The Chinese and Japanese texts put
    /// the label first.
    /// </summary>
    public static string TableCopied(string label, int rows)
        => P($"已複製 {label} 共 {rows} 列至剪貼簿（可直接 Ctrl+V 貼入 Excel）。",
            $"Copied {rows} rows of {label} to the clipboard (paste into Excel with Ctrl+V).",
            $"{label} の {rows} 行をクリップボードにコピーしました（Ctrl+V で Excel に貼り付けできます）。");
    public static string CopyFailed(string error)
        => P("複製至剪貼簿失敗：" + error, "Failed to copy to the clipboard: " + error,
            "クリップボードへのコピーに失敗しました：" + error);
    /// <summary>
    /// Two distinct undo labels: this one names the selected rows, and UndoDeleteRows below names
    /// rows in general.
    /// </summary>
    public static string UndoDeleteSelectedRows(string label)
        => P("刪除 " + label + " 選取列", "Delete selected rows of " + label,
            label + " の選択行を削除");
    public static string UndoDeleteRows(string label)
        => P("刪除 " + label + " 列", "Delete rows of " + label,
            label + " の行を削除");

    // === 表格內資料的類型／引用欄改名 ===
    public static string RenameTitle(string label)
        => P(label + " 改名", "Rename " + label, label + " の名前変更");
    /// <summary>
    /// refs is spliced in as given, such as one of the RenameRefs texts that follow, each of which
    /// lists the fields that refer to one kind of renamed item.
    /// </summary>
    public static string RenamePrompt(string refs)
        => P("新名稱（一併更新：" + refs + "）：", "New name (also updates: " + refs + "):",
            "新しい名前（同時に更新：" + refs + "）：");
    public static string RenameRefsCurves
        => P("抽水機、出流設施、蓄水池、進水口之曲線欄位與操作規則 CURVE",
            "curve fields of pumps, outlets, storage units and inlets, and CURVE in control rules",
            "ポンプ・放流施設・貯留槽・流入口の曲線項目と操作規則の CURVE");
    public static string RenameRefsTimeseries
        => P("操作規則 TIMESERIES", "TIMESERIES in control rules", "操作規則の TIMESERIES");
    public static string RenameRefsStreets
        => P("節點進水口之街道欄位", "street fields of node inlets", "ノード流入口の街路項目");
    /// <summary>
    /// The longest reference list: node names can appear as link endpoints, as building roof
    /// connections and in NODE clauses of control rules.
    /// </summary>
    public static string RenameRefsNodes
        => P("管渠、側溝、孔口、堰、抽水機、出流設施之起訖節點、建物屋頂接入節點與操作規則 NODE",
            "from/to nodes of conduits, gutters, orifices, weirs, pumps and outlets, building roof connection nodes, and NODE in control rules",
            "管路・側溝・オリフィス・堰・ポンプ・放流施設の始終点ノード、建物の屋根接続ノード、操作規則の NODE");
    public static string RenameRefsLinks
        => P("操作規則 LINK／CONDUIT／PUMP／ORIFICE／WEIR／OUTLET",
            "LINK / CONDUIT / PUMP / ORIFICE / WEIR / OUTLET in control rules",
            "操作規則の LINK／CONDUIT／PUMP／ORIFICE／WEIR／OUTLET");
    public static string RenameFailed(string error)
        => P("無法改名：" + error, "Cannot rename: " + error,
            "名前を変更できません：" + error);
    public static string Renamed(string oldName, string newName)
        => P($"已將「{oldName}」改名為「{newName}」，引用處一併更新（尚未寫入專案檔）",
            $"Renamed “{oldName}” to “{newName}” and updated its references (not yet written to the project file)",
            $"「{oldName}」を「{newName}」に名前変更し、参照箇所も更新しました（プロジェクトファイルには未反映）");

    // === 表格內資料的「新增」===
    public static string AddFailed(string error)
        => P("無法新增：" + error, "Cannot add: " + error,
            "追加できません：" + error);
    /// <summary>
    /// Word order differs by language. Chinese and English put the action before element, while
    /// Japanese puts element first. The same holds for AddTitle and NamePrompt.
    /// </summary>
    public static string AddNote(string element, string note)
        => P("新增" + element + "：" + note, "Add " + element + ": " + note,
            element + "の追加：" + note);
    public static string AddedPending(string element)
        => P("已新增" + element + "（尚未寫入專案檔）",
            "Added " + element + " (not yet written to the project file)",
            element + "を追加しました（プロジェクトファイルには未反映）");
    public static string AddTitle(string element)
        => P("新增" + element, "Add " + element, element + "の追加");
    public static string NamePrompt(string element)
        => P(element + "名稱：", element + " name:", element + "の名前：");
    public static string EntryExists(string element, string name)
        => P(element + "「" + name + "」已存在", element + " “" + name + "” already exists",
            element + "「" + name + "」は既に存在します");
    public static string AddedNamed(string element, string name)
        => P($"已新增{element}「{name}」（尚未寫入專案檔）",
            $"Added {element} “{name}” (not yet written to the project file)",
            element + "「" + name + "」を追加しました（プロジェクトファイルには未反映）");
    /// <summary>
    /// id is an object and is formatted through interpolation, so its ToString text appears. A null
    /// id leaves an empty spot between element and the parenthesis.
    /// </summary>
    public static string AddedElement(string element, object id)
        => P($"已新增{element} {id}（尚未寫入專案檔；其餘欄位可於參數面板調整）",
            $"Added {element} {id} (not yet written to the project file; adjust the other fields in the parameter panel)",
            $"{element} {id} を追加しました（プロジェクトファイルには未反映。その他の項目はパラメータパネルで調整できます）");
    public static string Deleted(string label)
        => P("已刪除 " + label + "（尚未寫入專案檔）",
            "Deleted " + label + " (not yet written to the project file)",
            label + " を削除しました（プロジェクトファイルには未反映）");

    // === 參數面板 ===
    public static string InvalidSettings
        => P("設定有誤", "Invalid settings", "設定に誤りがあります");
    /// <summary>
    /// English starts with a space before its parenthesis. Chinese and Japanese use full-width
    /// parentheses with no leading space, so the text can be appended straight after a count.
    /// </summary>
    public static string AdvancedCollapsed(int count)
        => P($"（已收斂 {count} 項未啟用進階）", $" ({count} unused advanced items collapsed)",
            $"（未使用の詳細項目 {count} 件を折りたたみ）");
    /// <summary>
    /// The figure 2000 is fixed text here, not an argument. It must be edited by hand to stay in
    /// step with any cap applied elsewhere.
    /// </summary>
    public static string CountCapped(int shown, int all, int matched)
        => P($"{shown} / {all}（符合 {matched} 項，列前 2000 項，請以搜尋縮小）",
            $"{shown} / {all} ({matched} matches; the first 2000 are listed, narrow them with search)",
            $"{shown} / {all}（該当 {matched} 件、先頭 2000 件を表示。検索で絞り込んでください）");
    /// <summary>
    /// Chinese and Japanese append the repair hint with full-width brackets. English uses ordinary
    /// parentheses after the error text.
    /// </summary>
    public static string SchemaErrorEmpty(string error)
        => P("專案檔無法解析，參數面板未載入：" + error
            + "（請於「專案檔」文字修正或改用文字編輯器修正後重新開啟）",
            "The project file cannot be parsed, so the parameter panel was not loaded: " + error
            + " (fix the text on the “TOML” page, or fix it in a text editor and open it again)",
            "プロジェクトファイルを解析できないため、パラメータパネルを読み込めませんでした："
            + error + "（「TOML 編集」ページのテキストを修正するか、テキストエディターで修正してから開き直してください）");
    public static string OpenProjectHint
        => P("開啟專案後，即可在這裡搜尋與調整參數。",
            "Open a project to search and adjust its parameters here.",
            "プロジェクトを開くと、ここでパラメータを検索・調整できます。");
    public static string NoChangesHint
        => P("目前沒有參數變更。關閉「只看變更」可顯示其他參數。",
            "There are no parameter changes. Turn off “Modified” to show the other parameters.",
            "パラメータの変更はありません。「変更あり」をオフにすると他のパラメータも表示されます。");
    public static string NoMatchHint
        => P("找不到符合的參數。請換個關鍵字，或清除篩選。",
            "No matching parameters. Try another keyword or clear the filters.",
            "該当するパラメータがありません。別のキーワードを試すか、絞り込みを解除してください。");
    /// <summary>
    /// The ellipsis depends only on count, not on how many labels are given. For example, count 6
    /// with labels a, b, c, d gives "6 parameters overridden: a, b, c, d…". Count 4 gets no
    /// ellipsis. labels is joined once per language, so the sequence is enumerated three times per
    /// call. The separators here are written out and match ListSep.
    /// </summary>
    public static string Overridden(int count, IEnumerable<string> labels)
    {
        var zh = $"已覆寫 {count} 個參數：{string.Join("、", labels)}{(count > 4 ? "…" : "")}";
        var en = $"{count} parameters overridden: {string.Join(", ", labels)}{(count > 4 ? "…" : "")}";
        return P(zh, en, $"{count} 個のパラメータを上書き：{string.Join("、", labels)}{(count > 4 ? "…" : "")}");
    }
    public static string NoOverrides
        => P("尚無覆寫", "No overrides", "上書きなし");
    /// <summary>
    /// Each suffix starts with its own semicolon, full-width in Chinese and Japanese and "; " in
    /// English, so it can be appended directly to a preceding status text. SaveHintSuffix and
    /// InvalidSuffix follow the same pattern.
    /// </summary>
    public static string StructuralSuffix(int count)
        => P($"；結構變更 {count} 項", $"; {count} structural changes",
            $"；構造変更 {count} 件");
    public static string SaveHintSuffix
        => P("；Ctrl+S 儲存", "; Ctrl+S to save", "；Ctrl+S で保存");
    public static string InvalidSuffix(int count)
        => P($"；{count} 項輸入待修正", $"; {count} inputs need fixing",
            $"；修正が必要な入力 {count} 件");

    public static string UndoStructural
        => P("結構變更", "Structural change", "構造変更");
    /// <summary>
    /// op and path are joined by a single space inside the parentheses, for example "Structural
    /// change (add scenarios)".
    /// </summary>
    public static string UndoStructuralOp(string op, string path)
        => P($"結構變更（{op} {path}）", $"Structural change ({op} {path})",
            $"構造変更（{op} {path}）");
    public static string UndoModify(string label)
        => P("修改「" + label + "」", "Edit “" + label + "”",
            "「" + label + "」を変更");
    public static string InputFixed
        => P("輸入已修正，按 F5 重新計算。", "Input fixed. Press F5 to recalculate.",
            "入力を修正しました。F5 で再計算してください。");
    public static string MergedToText
        => P("已合併至專案文字；Ctrl+S 儲存至磁碟。",
            "Merged into the project text; press Ctrl+S to save to disk.",
            "プロジェクトのテキストに反映しました。Ctrl+S でディスクに保存してください。");

    public static string SaveScenarioTitle
        => P("存為比較方案", "Save as comparison scenario", "比較ケースとして保存");
    /// <summary>
    /// The prompt itself states the outcome of saving: the current changes become a new
    /// [[scenarios]] entry and the base scenario falls back to the project file values.
    /// </summary>
    public static string SaveScenarioPrompt
        => P("以目前之參數變更新增一個比較方案（[[scenarios]]）；基本方案恢復為專案檔之值。方案名稱：",
            "Add a comparison scenario ([[scenarios]]) from the current parameter changes; the base scenario reverts to the project file values. Scenario name:",
            "現在のパラメータ変更から比較ケース（[[scenarios]]）を追加します。基本ケースはプロジェクトファイルの値に戻ります。ケース名：");
    /// <summary>「存為比較方案」前沒有任何參數變更而無法建立。</summary>
    public static string NoChangesForScenario
        => P("沒有參數變更可存為方案（先於參數面板調整參數）",
            "There are no parameter changes to save as a scenario (adjust parameters in the parameter panel first)",
            "ケースとして保存できるパラメータ変更がありません（先にパラメータパネルで調整してください）");
    public static string AddScenarioFailed(string error)
        => P("無法新增方案：" + error, "Cannot add the scenario: " + error,
            "ケースを追加できません：" + error);
    public static string UndoSaveScenario(string name)
        => P("存為比較方案「" + name + "」", "Save as comparison scenario “" + name + "”",
            "比較ケース「" + name + "」として保存");
    /// <summary>
    /// The skipped clause appears only when skipped is above zero, and it sits inside the
    /// parenthesis after the parameter count. For example, name "B", count 3 and skipped 1 give
    /// "Added comparison scenario “B” (3 parameters; 1 items reset to default cannot be expressed
    /// in a scenario and were skipped); …". With skipped 0 it reads "(3 parameters); …".
    /// </summary>
    public static string ScenarioAdded(string name, int count, int skipped)
    {
        var zh = $"已新增比較方案「{name}」（{count} 項參數"
            + (skipped > 0 ? $"；{skipped} 項清除為預設者無法以方案表示，已略過" : "")
            + "）；基本方案已恢復專案檔之值。尚未寫入專案檔：Ctrl+S 儲存、F5 重算後於「方案比較」檢視";
        var en = $"Added comparison scenario “{name}” ({count} parameters"
            + (skipped > 0 ? $"; {skipped} items reset to default cannot be expressed in a scenario and were skipped" : "")
            + "); the base scenario has reverted to the project file values. Not yet written to the project file: press Ctrl+S to save, then F5 to recalculate and review it under “Scenarios”";
        // The Japanese variant is built inline as the third argument rather than in a local,
        // unlike zh and en. It follows the same conditional layout.
        return P(zh, en,
            $"比較ケース「{name}」を追加しました（パラメータ {count} 件"
            + (skipped > 0 ? $"。既定値に戻した {skipped} 件はケースで表せないためスキップしました" : "")
            + "）。基本ケースはプロジェクトファイルの値に戻りました。プロジェクトファイルには未反映です：Ctrl+S で保存し、F5 で再計算してから「ケース比較」で確認してください");
    }
}
