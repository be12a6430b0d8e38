/*
 * Holds the localized texts for opening, creating, saving and relocating projects and for
 * scratchpad drafts, from short action names to multi-line dialog prompts. Each member hands P one
 * Chinese, one English and one Japanese string, and P forwards them to UiI18n.Pick, so the choice
 * of language is made outside this class. Members that take arguments splice them into every
 * variant. A few also choose between phrasings from counts, such as how many external files were
 * copied or how many names to list. Chinese and Japanese lists are joined with the ideographic
 * comma, while English uses a comma and a space.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HydroStudio;

/// <summary>
/// 專案檔作業的 UI 文字，依目前語系以 UiI18n.Pick 選取中文、英文或日文。
/// </summary>
internal static class ProjectFileText
{
    /// <summary>
    /// The order zh, en, ja must be kept in every call. The three strings are passed by position,
    /// so a swap would show the wrong language without any error.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---- 氣泡訊息 ----
    public static string ActionOpenRecent => P("開啟最近專案", "Opening a recent project", "最近のプロジェクトを開く");
    public static string ActionSwitchScratchpadCard => P("切換快速試作卡", "Switching the quick scratchpad card", "クイック試作カードの切替");
    public static string ActionToolToScratchpad => P("將工具箱參數轉入試作畫布", "Moving toolbox parameters into a scratchpad", "ツール箱のパラメータを試作キャンバスへ展開");
    public static string ActionOpenDroppedProject => P("開啟拖放之專案檔", "Opening the dropped project file", "ドロップしたプロジェクトファイルを開く");
    public static string ActionScratchpadFromDrop => P("以拖放檔案建立試作畫布", "Creating a scratchpad from the dropped files", "ドロップしたファイルから試作キャンバスを作成");
    public static string ActionNewProject => P("建立新專案", "Creating a new project", "新規プロジェクトの作成");
    public static string ActionOpenExample => P("開啟範例", "Opening an example", "サンプルを開く");

    public static string FileNotFound(string path) =>
        P($"找不到檔案：{path}", "File not found: " + path, "ファイルが見つかりません：" + path);

    public static string OpenFailed(string error) =>
        P($"開啟失敗：{error}", "Could not open the project: " + error, "プロジェクトを開けませんでした：" + error);

    public static string NoRecentProjects => P("（尚無最近專案）", "(No recent projects)", "（最近使ったプロジェクトはありません）");

    public static string NoProjectOpenName => P("（尚未開啟專案）", "(No project open)", "（プロジェクト未選択）");

    public static string NewProjectOpenFailed(string error) =>
        P($"開啟新專案失敗：{error}", "Could not open the new project: " + error, "新しいプロジェクトを開けませんでした：" + error);

    public static string ExampleFolderNotFound => P(
        "找不到範例資料夾，請使用「開啟專案」選擇 .toml 檔案。",
        "The examples folder was not found. Use Open Project to choose a .toml file.",
        "サンプルフォルダーが見つかりません。「プロジェクトを開く」で .toml ファイルを選択してください。");

    /// <summary>
    /// The full-width space before the dot is part of the text in all three languages, so the
    /// spacing is the same whichever language is shown.
    /// </summary>
    public static string ExampleReadOnlyPath(string path) => P(
        $"範例（唯讀範本）：{path}　· 儲存時另存為新專案",
        "Example (read-only template): " + path + "　· saving creates a new project",
        "サンプル（読み取り専用テンプレート）：" + path + "　· 保存すると新しいプロジェクトになります");

    public static string OpenDroppedProjectFailed(string error) =>
        P($"開啟拖放專案失敗：{error}", "Could not open the dropped project: " + error, "ドロップしたプロジェクトを開けませんでした：" + error);

    public static string ReadingPointsScratchpadTitle => P("讀取測點試作中…", "Reading survey points…", "測点を読み込み中…");

    public static string CadOverlayScratchpadTitle(string file) =>
        P($"CAD 套疊試作：{file}", "CAD overlay scratchpad: " + file, "CAD 重ね合わせ試作：" + file);

    public static string ScratchpadOpenedFromDrop(string title) => P(
        $"⚡ 已零複製秒開試作畫布：「{title}」；按 Ctrl+S 可自動將外部圖資整包收攏另存為正式專案。",
        "⚡ Opened the scratchpad “" + title + "” without copying any files. Press Ctrl+S to collect the external data and save everything as a project.",
        "⚡ ファイルをコピーせずに試作キャンバス「" + title + "」を開きました。Ctrl+S で外部データをまとめて正式なプロジェクトとして保存できます。");

    public static string DropOpenFailed(string error) =>
        P($"拖放開啟試作畫布失敗：{error}", "Could not open a scratchpad from the dropped files: " + error, "ドロップしたファイルから試作キャンバスを開けませんでした：" + error);

    public static string FileAttached(string file) =>
        P($"⚡ 已將「{file}」掛載至目前試作畫布。", "⚡ Attached “" + file + "” to the current scratchpad.", "⚡「" + file + "」を現在の試作キャンバスに追加しました。");

    public static string ScratchpadPathLabel => P(
        "免建案試作草稿（暫存工作區 · 按 Ctrl+S 另存轉正）",
        "Scratchpad draft (temporary workspace · press Ctrl+S to save it as a project)",
        "試作ドラフト（一時作業領域 · Ctrl+S で正式なプロジェクトとして保存）");

    public static string ScratchpadDiscarded => P(
        "已捨棄試作草稿並乾淨回收暫存工作區。",
        "Discarded the scratchpad draft and cleaned up its temporary workspace.",
        "試作ドラフトを破棄し、一時作業領域を削除しました。");

    /// <summary>
    /// English moves the action to the front as a lead-in, Chinese repeats it inside the Yes and No
    /// bullets, and Japanese quotes it once in the opening sentence. The action text therefore has
    /// to read naturally in each of those positions.
    /// </summary>
    public static string ConfirmLeaveScratchpad(string title, string action) => P(
        $"目前處於「⚡ 免建案試作模式」（{title}），且有尚未轉正儲存之變更。\n\n" +
        "• 是：先另存打包為正式專案，再" + action + "\n" +
        "• 否：捨棄此份試作草稿（自動清除暫存資料夾），直接" + action + "\n" +
        "• 取消：留在試作模式繼續編輯",
        action + ": you are in ⚡ scratchpad mode (“" + title + "”) and have changes that are not yet saved as a project.\n\n" +
        "• Yes: save the draft as a project first, then continue\n" +
        "• No: discard this draft (its temporary folder is deleted) and continue\n" +
        "• Cancel: stay in scratchpad mode and keep editing",
        $"「{action}」の前に確認します。現在「⚡ 試作モード」（{title}）で、正式なプロジェクトとして保存していない変更があります。\n\n" +
        "• はい：先に正式なプロジェクトとして保存してから続行します\n" +
        "• いいえ：この試作ドラフトを破棄し（一時フォルダーは自動削除）、そのまま続行します\n" +
        "• キャンセル：試作モードに戻って編集を続けます");

    public static string ConfirmLeaveScratchpadCaption => P(
        "試作模式 — 轉正或捨棄草稿",
        "Scratchpad — save as a project or discard the draft",
        "試作モード — 正式保存またはドラフト破棄");

    public static string ConfirmDiscardScratchpad(string title) => P(
        $"確定要捨棄目前的試作草稿「{title}」嗎？\n暫存草稿檔將立即乾淨刪除，外部原始圖資不會受影響。",
        "Discard the current scratchpad draft “" + title + "”?\nThe temporary draft files are deleted immediately; your original external data is not affected.",
        "現在の試作ドラフト「" + title + "」を破棄しますか？\n一時ドラフトファイルはただちに削除されます。元の外部データには影響しません。");

    public static string ConfirmDiscardScratchpadCaption => P("捨棄試作草稿", "Discard scratchpad draft", "試作ドラフトの破棄");

    /// <summary>
    /// Holds a description and a pattern separated by a pipe, the form file dialog filters take.
    /// Only the description is translated; the *.toml pattern is the same in every language.
    /// </summary>
    public static string ProjectFileFilter => P(
        "HyGeoWorks 專案檔 (*.toml)|*.toml",
        "HyGeoWorks project file (*.toml)|*.toml",
        "HyGeoWorks プロジェクトファイル (*.toml)|*.toml");

    public static string SaveAsScratchpadTitle => P(
        "💾 將試作草稿另存為正式專案（自動收攏外部地形與圖資）",
        "💾 Save the scratchpad draft as a project (external terrain and data are collected automatically)",
        "💾 試作ドラフトを正式なプロジェクトとして保存（外部の地形・データを自動で集約）");
    public static string SaveAsTemplateTitle => P(
        "範例為唯讀範本 — 另存為新專案",
        "Examples are read-only templates — save as a new project",
        "サンプルは読み取り専用テンプレートです — 新しいプロジェクトとして保存");
    public static string SaveAsTitle => P("另存新檔", "Save As", "名前を付けて保存");

    /// <summary>
    /// Lists at most six names: head keeps the first six of values, and a count is appended when
    /// total exceeds six. total is used as given, not taken from values. With eight names and total
    /// 8, the English result is the first six names joined by commas plus "(8 in total)". With
    /// three names and total 3, it is just those names. Chinese and Japanese reuse list, joined
    /// with the ideographic comma, while English uses semi.
    /// </summary>
    public static string ExternalRefNames(IReadOnlyList<string> values, int total)
    {
        var head = values.Take(6).ToList();
        var list = string.Join("、", head);
        var semi = string.Join(", ", head);
        return total <= 6
            ? P(list, semi, list)
            : P($"{list} 等 {total} 個", $"{semi} ({total} in total)", $"{list} など計 {total} 件");
    }

    /// <summary>
    /// names is inserted unchanged into all three variants. The three option lines must stay in
    /// step with the Yes, No and Cancel buttons of the dialog.
    /// </summary>
    public static string ConfirmRelocate(string names) => P(
        $"專案引用之外部檔（{names}）以相對路徑記錄，另存至其他資料夾後將找不到。\n\n" +
        "是：複製這些檔案到新資料夾（保持相對路徑，專案可整包搬移）\n" +
        "否：改為絕對路徑（不複製）\n" +
        "取消：不另存",
        "The project refers to external files (" + names + ") by relative path; they will not be found after saving to another folder.\n\n" +
        "Yes: copy these files to the new folder (relative paths are kept, so the project can be moved as a whole)\n" +
        "No: switch to absolute paths (nothing is copied)\n" +
        "Cancel: do not save",
        "プロジェクトが参照する外部ファイル（" + names + "）は相対パスで記録されているため、別のフォルダーに保存すると見つからなくなります。\n\n" +
        "はい：これらのファイルを新しいフォルダーにコピーします（相対パスを維持し、プロジェクトを丸ごと移動できます）\n" +
        "いいえ：絶対パスに切り替えます（コピーしません）\n" +
        "キャンセル：保存しません");

    public static string CopyRefFailed(string value, string error) => P(
        $"複製 {value} 失敗（{error}），改以絕對路徑記錄",
        $"Could not copy {value} ({error}); it is recorded with an absolute path instead",
        value + " をコピーできませんでした（" + error + "）。絶対パスで記録します");

    public static string CollectRefFailed(string file, string error) => P(
        $"收攏外部圖資 {file} 失敗（{error}），保留原始絕對路徑",
        $"Could not collect the external data {file} ({error}); its original absolute path is kept",
        $"外部データ {file} を集約できませんでした（{error}）。元の絶対パスのままにします");

    /// <summary>
    /// A count of zero or less selects the wording that mentions only the cleanup. Any positive
    /// count reports how many files were copied; for example, copied 3 gives "(3 external data
    /// file(s) copied alongside and switched to relative paths)".
    /// </summary>
    public static string ScratchpadPromoted(string newPath, int copied) =>
        copied <= 0
            ? P($"✅ 已轉正為正式專案：{newPath}（暫存草稿已乾淨回收）",
                "✅ Saved as a project: " + newPath + " (the temporary draft has been cleaned up)",
                "✅ 正式なプロジェクトとして保存しました：" + newPath + "（一時ドラフトは削除済みです）")
            : P($"✅ 已轉正為正式專案：{newPath}（已整包收攏複製 {copied} 個外部圖資並改寫為相對路徑）",
                $"✅ Saved as a project: {newPath} ({copied} external data file(s) copied alongside and switched to relative paths)",
                $"✅ 正式なプロジェクトとして保存しました：{newPath}（外部データ {copied} 件をまとめてコピーし、相対パスに書き換えました）");

    /// <summary>
    /// Picks one of four sentences from two counts, and only values above zero count. The combined
    /// case is checked first so the single cases cannot shadow it. For example, copied 2 and
    /// absolute 1 gives "Saved as X; copied 2 external file(s); 1 external file(s) switched to
    /// absolute paths". Copied 0 and absolute 0, or negative values, fall through to the plain
    /// "Saved as X".
    /// </summary>
    public static string SavedAsRelocated(string newPath, int copied, int absolute)
    {
        if (copied > 0 && absolute > 0)
        {
            return P($"已另存：{newPath}；複製 {copied} 個外部檔；{absolute} 個外部檔改為絕對路徑",
                $"Saved as {newPath}; copied {copied} external file(s); {absolute} external file(s) switched to absolute paths",
                $"{newPath} に保存しました。外部ファイル {copied} 件をコピーし、{absolute} 件を絶対パスに変更しました");
        }

        if (copied > 0)
        {
            return P($"已另存：{newPath}；複製 {copied} 個外部檔",
                $"Saved as {newPath}; copied {copied} external file(s)",
                $"{newPath} に保存しました。外部ファイル {copied} 件をコピーしました");
        }

        if (absolute > 0)
        {
            return P($"已另存：{newPath}；{absolute} 個外部檔改為絕對路徑",
                $"Saved as {newPath}; {absolute} external file(s) switched to absolute paths",
                $"{newPath} に保存しました。外部ファイル {absolute} 件を絶対パスに変更しました");
        }

        return P("已另存：" + newPath, "Saved as " + newPath, newPath + " に保存しました");
    }

    // ---- 對話框訊息 ----
    public static string FieldFormatInvalid => P(
        "目前欄位的格式不正確，請修正後再繼續。",
        "The current field has an invalid format. Fix it before continuing.",
        "現在の欄の形式が正しくありません。修正してから続けてください。");

    /// <summary>
    /// Each item renders as its label followed by its expression in brackets: full-width brackets
    /// in Chinese and Japanese, ASCII in English. For example, ("Height", "2*a") becomes "Height
    /// (2*a)". An empty sequence leaves nothing after the colon.
    /// </summary>
    public static string FixParamInputs(IEnumerable<(string label, string expression)> items)
    {
        // The sequence is materialized once because it is joined twice. Enumerating a lazy query
        // twice could repeat its work or yield different items.
        var list = items.ToList();
        var larger = string.Join("、", list.Select(i => $"{i.label}（{i.expression}）"));
        var semi = string.Join(", ", list.Select(i => $"{i.label} ({i.expression})"));
        return P("請修正參數輸入：" + larger, "Fix these parameter inputs: " + semi, "パラメータの入力を修正してください：" + larger);
    }

    /// <summary>
    /// Uses the same joining as FixParamInputs, with the labels listed before a note that the
    /// selected options require them.
    /// </summary>
    public static string RequiredParamsMissing(IEnumerable<string> labels)
    {
        var list = labels.ToList();
        var larger = string.Join("、", list);
        var semi = string.Join(", ", list);
        return P("請先輸入必填參數：" + larger + "（所選選項需要）",
            "Enter the required parameters first: " + semi + " (required by the selected options)",
            "必須パラメータを先に入力してください：" + larger + "（選択したオプションで必要です）");
    }

    public static string MergeFailed(string error) =>
        P($"無法合併專案變更：{error}", "Could not merge the project changes: " + error, "プロジェクトの変更を統合できませんでした：" + error);

    public static string SavedAll(string path) =>
        P($"已儲存所有變更：{path}", "All changes saved: " + path, "すべての変更を保存しました：" + path);

    /// <summary>
    /// The wording promises that the edits remain on screen, so it fits only a failure path that
    /// leaves them in place.
    /// </summary>
    public static string SaveFailed(string error) =>
        P($"儲存失敗，變更仍保留於畫面：{error}", "Save failed; your changes are still on screen: " + error, "保存に失敗しました。変更は画面上に残っています：" + error);
}
