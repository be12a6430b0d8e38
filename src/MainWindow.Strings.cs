/*
 * Groups the user-facing texts for the editor status bar, autosave recovery, the undo and redo
 * history, and deliverable export into four static classes. Each class has its own private P that
 * hands Chinese, English and Japanese wording, in that order, to UiI18n.Pick. Every member is an
 * expression-bodied property or method, so the choice is made again on each access, and none of
 * the classes keeps any state. Members with parameters format their values into all three variants
 * before the choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

// 狀態列、編輯器、復原歷程與匯出等對使用者顯示的字串。
internal static class EditorText
{
    /// <summary>
    /// The zh, en, ja parameter order is the only thing tying each literal to its language. Since
    /// all three are strings, swapping two literals in any member still compiles and shows one
    /// language's text under another.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Example: CaretInfo(12, 5, 340) gives "Ln 12, Col 5 · 340 lines" in English. The numbers are
    /// printed exactly as passed, so whether line and column count from 0 or 1 depends on the
    /// caller.
    /// </summary>
    public static string CaretInfo(int line, int col, int total)
        => P($"第 {line} 列，第 {col} 欄 · 共 {total} 列",
             $"Ln {line}, Col {col} · {total} lines",
             $"{line} 行、{col} 列 · 全 {total} 行");

    public static string OutlineHeader(int count)
        => P($"區段大綱（{count}）", $"Section outline ({count})", $"セクション一覧（{count}）");

    /// <summary>
    /// FindCount does not treat zero differently, and FindNoMatch below is a separate text for that
    /// case.
    /// </summary>
    public static string FindCount(int count)
        => P($"共 {count} 處", $"{count} matches", $"{count} 件");

    public static string FindNoMatch => P("無相符", "No matches", "一致なし");
}

/// <summary>
/// Names unsaved work and words the banners and status lines shown when a backup or a leftover
/// scratchpad draft is found or restored. Messages that report a find or a restore start with the ⚡
/// mark.
/// </summary>
internal static class AutosaveText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>試作草稿的顯示名稱。</summary>
    public static string ScratchpadDraftLabel => P("免建案試作草稿", "Scratchpad draft", "試作ドラフト");

    /// <summary>未命名專案的顯示名稱。</summary>
    public static string UntitledProject => P("未命名專案", "Untitled project", "無題のプロジェクト");

    /// <summary>
    /// label and savedAt are inserted as finished strings, so any date or time formatting must
    /// happen before the call. The English variant puts the label in curly quotes, and the Chinese
    /// and Japanese ones use corner brackets.
    /// </summary>
    public static string BackupFound(string label, string savedAt)
        => P($"⚡ 偵測到上次異常中斷前尚未儲存之自動備份：「{label}」（備份時間 {savedAt}）",
             $"⚡ Found an unsaved auto-backup from before the last unexpected shutdown: “{label}” (backed up {savedAt})",
             $"⚡ 前回の異常終了前に保存されていなかった自動バックアップがあります：「{label}」（バックアップ日時 {savedAt}）");

    public static string OrphanScratchpadFound(string title, string updatedAt)
        => P($"⚡ 偵測到上次異常中斷遺留之免建案試作草稿：「{title}」（更新時間 {updatedAt}）",
             $"⚡ Found a scratchpad draft left over from the last unexpected shutdown: “{title}” (updated {updatedAt})",
             $"⚡ 前回の異常終了で残った試作ドラフトがあります：「{title}」（更新日時 {updatedAt}）");

    /// <summary>
    /// Built by concatenation rather than interpolation. The title is placed between the quote
    /// marks unchanged, so any quote characters inside it are not escaped or altered.
    /// </summary>
    public static string OrphanRestored(string title)
        => P("⚡ 已復原異常中斷前之試作草稿：「" + title + "」，請按 F5 計算或按 Ctrl+S 另存為正式專案。",
             "⚡ Restored the scratchpad draft “" + title + "” from before the unexpected shutdown. Press F5 to calculate or Ctrl+S to save it as a project.",
             "⚡ 異常終了前の試作ドラフト「" + title + "」を復元しました。F5 で計算するか、Ctrl+S で正式なプロジェクトとして保存してください。");

    public static string RecoveredScratchpadTitle => P("已復原之試作草稿", "Recovered scratchpad draft", "復元した試作ドラフト");

    public static string ScratchpadRestoredFromBackup
        => P("⚡ 已自自動備份復原上次之免建案試作草稿，可繼續試算或按 Ctrl+S 打包轉正。",
             "⚡ Restored your last scratchpad draft from the auto-backup. Keep working, or press Ctrl+S to save it as a project.",
             "⚡ 自動バックアップから前回の試作ドラフトを復元しました。試算を続けるか、Ctrl+S で正式なプロジェクトとして保存してください。");

    public static string RestoredUntitledName => P("已還原之未命名專案", "Restored untitled project", "復元した無題のプロジェクト");

    public static string RestoredUntitledPath => P("自動備份還原 · 請按 Ctrl+S 另存新檔",
        "Restored from auto-backup · press Ctrl+S to save it as a new file",
        "自動バックアップから復元 · Ctrl+S で名前を付けて保存してください");

    public static string WorkRestored
        => P("已自自動備份還原上次未儲存之工作內容，請確認後按 Ctrl+S 儲存或 F5 計算。",
             "Restored your last unsaved work from the auto-backup. Review it, then press Ctrl+S to save or F5 to calculate.",
             "自動バックアップから前回の未保存の作業内容を復元しました。確認後、Ctrl+S で保存するか F5 で計算してください。");
}

/// <summary>
/// Holds the status and tooltip wording placed around a step label, together with the labels for
/// the individual undo and redo steps.
/// </summary>
internal static class UndoText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string InitialLabel => P("開啟", "Open", "開く");

    /// <summary>
    /// Example: Undone(UpdateParam("a.b")) gives "Undone: Update parameter a.b" in English. Undone,
    /// Redone, UndoTip and RedoTip all prefix whatever label they receive and do no checks. The
    /// Ctrl+Z and Ctrl+Y in the tips are display text only.
    /// </summary>
    public static string Undone(string label) => P("已復原：" + label, "Undone: " + label, "元に戻しました：" + label);
    public static string Redone(string label) => P("已重做：" + label, "Redone: " + label, "やり直しました：" + label);

    public static string UndoTip(string label)
        => P("復原：" + label + "（Ctrl+Z）", "Undo: " + label + " (Ctrl+Z)", "元に戻す：" + label + "（Ctrl+Z）");

    public static string NothingToUndo => P("沒有可復原之變更", "Nothing to undo", "元に戻せる変更はありません");

    public static string RedoTip(string label)
        => P("重做：" + label + "（Ctrl+Y）", "Redo: " + label + " (Ctrl+Y)", "やり直し：" + label + "（Ctrl+Y）");

    public static string NothingToRedo => P("沒有可重做之變更", "Nothing to redo", "やり直せる変更はありません");

    // 復原／重做步驟的標籤。
    public static string EditProjectText => P("編輯專案檔文字", "Edit project file text", "プロジェクトファイルのテキスト編集");
    public static string SyncReportChapters => P("同步計算書勾選章節至 [report].chapters",
        "Sync selected report chapters to [report].chapters",
        "選択した計算書の章を [report].chapters に反映");
    public static string AttachScratchpadData(string file)
        => P("試作畫布掛載圖資 " + file, "Attach data to the scratchpad: " + file, "試作キャンバスにデータを追加：" + file);
    public static string UpdateParam(string path) => P("更新參數 " + path, "Update parameter " + path, "パラメータ更新 " + path);

    /// <summary>
    /// The 0.### format keeps at most three decimals, rounds, and drops trailing zeros. For
    /// example, 2.5 shows as "2.5", 1.23456 as "1.235" and 3 as "3", using the current culture's
    /// decimal separator. input is repeated as raw text so the user can see what was typed.
    /// </summary>
    public static string SectionDimEdit(string label, double value, string unit, string input)
        => P($"斷面尺寸標註原地改值：{label} → {value:0.###} {unit}（輸入：{input}）",
             $"Edit section dimension in place: {label} → {value:0.###} {unit} (input: {input})",
             $"断面寸法の直接編集：{label} → {value:0.###} {unit}（入力：{input}）");

    public static string InsertScenarioTable
        => P("將《多方案工程經濟與減碳綜合比選表》插入正式計算書章節",
             "Insert the multi-scenario cost and carbon comparison table into the calculation report",
             "「複数ケースの工事費・CO₂ 削減比較表」を計算書に挿入");

    public static string WriteScenarioNote
        => P("將《多方案工程經濟與減碳綜合比選表》寫入專案備註",
             "Write the multi-scenario cost and carbon comparison table to the project notes",
             "「複数ケースの工事費・CO₂ 削減比較表」をプロジェクト備考に書き込み");

    public static string ReportLayoutEdit => P("計算書送審排版", "Report submission layout", "計算書の提出用レイアウト");
}

/// <summary>
/// Holds the export status, button, tooltip, dialog and confirmation texts, including the action
/// names that are spliced into the placeholder confirmation messages.
/// </summary>
internal static class ExportText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>輸出未完成時的說明。</summary>
    public static string IncompleteTitle => P("輸出尚未完成", "Export not finished", "出力未完了");
    /// <summary>
    /// Body text that goes with IncompleteTitle. It states that the calculation results are kept
    /// after an incomplete export.
    /// </summary>
    public static string IncompleteDetail
        => P("計算結果已保留。關閉被占用的檔案後重試，或選擇其他資料夾。", "The calculation results are kept. Close any locked files and retry, or choose another folder.", "計算結果は保持されています。使用中のファイルを閉じて再試行するか、別のフォルダーを選択してください。");

    public static string ExportedCount(int count) => P($"已輸出 {count} 個檔案", $"Exported {count} files", $"{count} 件のファイルを出力済み");

    // 交付準備狀態說明。
    public static string ReadyAfterRun => P("計算後即可準備交付", "Run a calculation to prepare deliverables", "計算を実行すると成果品を出力できます");
    public static string ReadyFull => P("完整結果可直接輸出", "Full results are ready to export", "完全な計算結果をそのまま出力できます");
    public static string RecalcBeforeExport => P("輸出前將完整重算", "A full recalculation runs before export", "出力前に完全再計算を実行します");
    public static string DetailUsesCurrent
        => P("使用畫面上這次計算的結果，無須再等一次模擬。外部資料有更新時，請先按 F5。",
             "Uses the results of this calculation on screen, so there is no need to wait for another simulation. If external data has changed, press F5 first.",
             "画面上の今回の計算結果をそのまま使うため、再度シミュレーションを待つ必要はありません。外部データを更新した場合は先に F5 を押してください。");
    public static string DetailFullExport
        => P("輸出包含計算書、表格及專案適用的 GIS／CAD 檔案；快速預覽略過的項目會補算。",
             "The export includes the calculation report, tables, and the GIS/CAD files that apply to the project; items skipped by Fast Preview are calculated first.",
             "出力には計算書・集計表と、プロジェクトに該当する GIS／CAD ファイルが含まれます。高速プレビューで省略された項目は再計算されます。");

    // 匯出按鈕。
    public static string Html3dButton => P("🌐 匯出 3D 互動展示 (.html)…", "🌐 Export 3D interactive showcase (.html)…", "🌐 3D インタラクティブ展示を出力 (.html)…");
    public static string Html3dTip
        => P("將地形高程、二維淹水退水時間軸、管網與邊坡滑動面打包為免安裝、零外部依賴之單一 .html 互動展示檔（支援手機雙指與電腦旋轉縮放）",
             "Package terrain elevations, the 2D flood recession timeline, pipe networks and slope slip surfaces into one no-install .html showcase with no external dependencies (two-finger gestures on phones, rotate and zoom on PCs)",
             "地形標高、2 次元浸水の退水タイムライン、管網、斜面のすべり面を、インストール不要で外部依存のない単一の .html 展示ファイルにまとめます（スマートフォンの 2 本指操作と PC での回転・拡大縮小に対応）");
    public static string ProcPackButton => P("📑 匯出採購呈核評估包…", "📑 Export procurement evaluation pack…", "📑 社内稟議用評価パッケージを出力…");
    /// <summary>
    /// The prices and the threshold are literal text in each variant, not formatted numbers.
    /// Changing an amount means editing all three translations by hand.
    /// </summary>
    public static string ProcPackTip
        => P("一鍵產出「帶試用評估浮水印之本案計算摘要預覽樣張」與「導入效益暨全科買斷實付新台幣 95,000 元（低於十萬元小額採購免上網公告紅線）請購呈核說帖」",
             "Generate a watermarked trial preview of this project's calculation summary, plus a purchase approval memo on the adoption benefits and the all-discipline perpetual license at NT$ 95,000 (below the NT$ 100,000 small-procurement threshold that requires public posting)",
             "本案件の計算概要プレビュー（評価版の透かし付き）と、導入効果および全分野永久ライセンス NT$ 95,000（公告不要となる 10 万台湾ドル未満の少額調達）の購入稟議説明書を一括生成します");

    // 報表頁按鈕。
    public static string Report3dButton => P("🌐 3D 互動展示 (.html)…", "🌐 3D showcase (.html)…", "🌐 3D 展示 (.html)…");
    public static string Report3dTip
        => P("匯出免安裝單頁三維淹水／邊坡／地形互動展示檔 (.html)，可直接傳送業主於手機或瀏覽器離線檢視",
             "Export a no-install single-file 3D flood/slope/terrain interactive page (.html) that your client can view offline on a phone or in a browser",
             "インストール不要の単一ファイル 3D 浸水・斜面・地形インタラクティブ展示 (.html) を出力します。発注者がスマートフォンやブラウザでオフライン閲覧できます");
    public static string ReportProcButton => P("📑 採購呈核評估包…", "📑 Procurement pack…", "📑 稟議パッケージ…");
    public static string ReportProcTip
        => P("一鍵輸出本案評估浮水印計算摘要樣張與《HyGeoWorks 工程簽證平台導入效益與請購呈核說帖》",
             "Export this project's watermarked calculation summary sample together with the HyGeoWorks adoption benefits and purchase approval memo",
             "本案件の透かし付き計算概要見本と「HyGeoWorks 導入効果・購入稟議説明書」を一括出力します");

    // 輸出動作名稱。
    public static string ActionDeliverableExport => P("正式簽證交付檔案匯出", "certified deliverable export", "正式な成果品ファイルの出力");
    public static string ActionRetryExport => P("重試輸出交付檔案", "retry of the deliverable export", "成果品ファイルの再出力");
    public static string ActionSignedPrint => P("附技師簽證欄之計算書列印", "printing of the report with the PE certification block", "技師認証欄付き計算書の印刷");
    public static string ActionPdfExport => P("正式簽證計算書 PDF 匯出", "certified calculation report PDF export", "正式な計算書 PDF の出力");
    public static string ActionSignedReportExport => P("正式簽證計算書匯出", "certified calculation report export", "正式な計算書の出力");

    // 狀態列與確認訊息。
    public static string NoCompleteResults => P("尚無可輸出的完整計算結果", "No complete calculation results are available to export.", "出力できる完全な計算結果がありません。");
    public static string ExportingAfterCalc => P("計算已完成，正在輸出檔案…", "Calculation complete; exporting files…", "計算が完了しました。ファイルを出力しています…");
    /// <summary>
    /// inputsChanged only selects the wording: true adds that the files reflect the previous
    /// calculation. Example: ExportDone("out", 4, false) gives "Done. Exported 4 files to out." in
    /// English.
    /// </summary>
    public static string ExportDone(string directory, int count, bool inputsChanged)
        => inputsChanged
            ? P($"完成；已輸出至 {directory}（{count} 個檔案）；設定已變更，輸出對應上次計算",
                $"Done. Exported {count} files to {directory}; the settings have changed since, so the files reflect the previous calculation.",
                $"完了：{directory} に {count} 件出力しました（設定が変更されたため、前回の計算結果を出力しています）")
            : P($"完成；已輸出至 {directory}（{count} 個檔案）",
                $"Done. Exported {count} files to {directory}.",
                $"完了：{directory} に {count} 件出力しました");
    public static string ExportFailedKept => P("輸出失敗，計算結果已保留，可重試或更換資料夾。", "Export failed. The calculation results are kept; retry or choose another folder.", "出力に失敗しましたが、計算結果は保持されています。再試行するか別のフォルダーを選択してください。");

    // 預設／佔位參數確認。
    public static string PlaceholdersConfirmed(int count, string action)
        => P($"已完成 {count} 項預設／佔位參數人工核實確認，繼續執行{action}。",
             $"{count} default/placeholder parameter(s) verified by hand; proceeding with the {action}.",
             $"{count} 件の初期値・仮置きパラメータを確認しました。{action}を続行します。");
    public static string PlaceholdersPaused(string action, int count)
        => P($"已暫停{action}：尚有 {count} 項未確認預設值／合成佔位值待核實或修改。",
             $"Paused the {action}: {count} unconfirmed default or placeholder value(s) still need to be verified or changed.",
             $"{action}を一時停止しました：未確認の初期値・仮置き値が {count} 件あり、確認または修正が必要です。");
    public static string JumpedToParam(string label, string path)
        => P($"已定位至待確認參數「{label}」（{path}），修改為工址實測值並按 F5 重算後即可匯出。",
             $"Located the parameter to confirm, “{label}” ({path}). Change it to the measured site value and press F5 to recalculate; then you can export.",
             $"確認が必要なパラメータ「{label}」（{path}）へ移動しました。現地の実測値に修正し、F5 で再計算すると出力できます。");
    public static string JumpedToLine(int line, string path)
        => P($"已跳轉至專案檔第 {line} 列（{path}），請核實修改預設佔位值。",
             $"Jumped to line {line} of the project file ({path}); verify or change the placeholder default.",
             $"プロジェクトファイルの {line} 行目（{path}）へ移動しました。仮置きの初期値を確認・修正してください。");

    // 單頁 3D 互動展示檔。
    public static string Html3dNeedProject => P("請先開啟專案並按 F5 執行計算，再匯出單頁 3D 互動展示檔 (.html)。", "Open a project and press F5 to calculate before exporting the single-file 3D showcase (.html).", "先にプロジェクトを開いて F5 で計算を実行してから、単一ファイルの 3D 展示 (.html) を出力してください。");
    public static string Html3dDialogTitle => P("匯出免安裝單頁三維淹水／邊坡／地形互動展示檔 (.html)", "Export a no-install single-file 3D flood/slope/terrain showcase (.html)", "インストール不要の単一ファイル 3D 浸水・斜面・地形展示 (.html) の出力");
    /// <summary>
    /// Each variant follows the description|pattern form of a file dialog filter. A further pipe
    /// inside any translation's description would split it into extra fields and break the pairing.
    /// </summary>
    public static string Html3dFilter => P("單頁離線 3D 互動展示網頁 (*.html)|*.html", "Single-file offline 3D interactive page (*.html)|*.html", "単一ファイルのオフライン 3D インタラクティブページ (*.html)|*.html");
    /// <summary>
    /// kb is printed with the N0 format, so 12345 appears as "12,345" under an English culture,
    /// with the separator taken from the current culture. No conversion from bytes happens here, so
    /// the caller must pass kilobytes.
    /// </summary>
    public static string Html3dExported(string path, long kb)
        => P($"已匯出離線自包含 3D 互動展示檔：{path}（{kb:N0} KB，零外部依賴，可直接傳送業主以手機／瀏覽器開啟）。",
             $"Exported the self-contained offline 3D showcase: {path} ({kb:N0} KB, no external dependencies; send it to your client to open on a phone or in a browser).",
             $"オフラインで完結する 3D 展示ファイルを出力しました：{path}（{kb:N0} KB、外部依存なし。発注者に送ればスマートフォンやブラウザで開けます）。");
    public static string Html3dNeedRun => P("請先執行計算：目前沒有可匯出的 3D 場景（計算結果中無 3D 物件）。", "Run the calculation first: there is no 3D scene to export (the results contain no 3D objects).", "先に計算を実行してください。出力できる 3D シーンがありません（計算結果に 3D オブジェクトがありません）。");
    public static string Html3dFailed(string error) => P("匯出 3D 互動展示檔失敗：" + error, "Could not export the 3D showcase: " + error, "3D 展示ファイルを出力できませんでした：" + error);

    // 採購呈核評估包。
    public static string ProcNeedRun => P("請先開啟您的專案（或範例）並按 F5 完成一次驗算，即可一鍵產出專屬「內部採購呈核評估簡報包」。", "Open your project (or an example) and press F5 to complete one calculation first; then you can generate this project's internal procurement evaluation pack in one click.", "先にプロジェクト（またはサンプル）を開き、F5 で計算を 1 回完了すると、本案件専用の社内稟議用評価パッケージを一括生成できます。");
    public static string ProcFolderTitle => P("選擇「HyGeoWorks 內部採購呈核評估簡報包」輸出資料夾", "Choose the output folder for the HyGeoWorks internal procurement evaluation pack", "HyGeoWorks 社内稟議用評価パッケージの出力先フォルダーを選択");
    /// <summary>
    /// count and folder are inserted as given. The folder always comes last, after the colon, in
    /// every language.
    /// </summary>
    public static string ProcExported(int count, string folder)
        => P($"已產出採購呈核評估簡報包（共 {count} 份文件，含本案試用評估浮水印計算摘要樣張與正式商業帳單請購呈核說帖）：{folder}",
             $"Generated the procurement evaluation pack ({count} documents, including this project's watermarked trial calculation summary and the purchase approval memo with the official commercial invoice details): {folder}",
             $"社内稟議用評価パッケージを出力しました（全 {count} 件。本案件の評価版透かし付き計算概要見本と、正式な商業請求書の説明を含む購入稟議説明書）：{folder}");
    public static string ProcFailed(string error) => P("輸出採購呈核評估包失敗：" + error, "Could not export the procurement pack: " + error, "稟議パッケージを出力できませんでした：" + error);

    // 專案展示名稱。
    public static string UntitledProjectDisplay => P("工程實務驗算專案", "Engineering verification project", "技術検証プロジェクト");
}
