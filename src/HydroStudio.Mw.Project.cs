/*
 * These two static classes supply the localized text for opening and saving projects and for the
 * calculation, export and license status shown in the UI. Each string is built by handing a
 * Chinese, an English and a Japanese variant to UiI18n.Pick, in that order, and returning its
 * result. Most members are expression-bodied properties or methods, so nothing is cached and each
 * read builds the text again. DiscardConfirm and Done assemble one sentence from counts and flags.
 * Progress sends stage names through a lookup table and a pattern so that the English and Japanese
 * status lines can translate them.
 */
using System.Collections.Generic;

namespace HydroStudio;

internal static class MwProjectText
{
    /// <summary>
    /// Every member below calls P with its variants in zh, en, ja order; swapping two arguments
    /// would show the wrong language without any error.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string FfiMissing => P(

        "找不到 hy_ffi.dll", "hy_ffi.dll not found", "hy_ffi.dll が見つかりません");

    public static string NotYetComputed => P(

        "（尚未計算）", "(not yet calculated)", "（未計算）");

    public static string Big5ReadNote => P(

        "已以 Big5 讀入，儲存時改存為 UTF-8", "read as Big5; it will be saved as UTF-8", "Big5 として読み込みました。保存時は UTF-8 で保存します");

    public static string Big5Prompt => P(

        "此專案檔不是 UTF-8 編碼，看起來是 Big5（ANSI）。\n要以 Big5 讀入嗎？讀入後儲存時會改存為 UTF-8。", "This project file is not UTF-8 encoded; it appears to be Big5 (ANSI).\nRead it as Big5? It will be saved as UTF-8 afterwards.", "このプロジェクトファイルは UTF-8 ではなく、Big5（ANSI）のようです。\nBig5 として読み込みますか？読み込んだ後は UTF-8 で保存されます。");

    /// <summary>
    /// The file name is concatenated into all three variants, so it appears untranslated whatever
    /// the language.
    /// </summary>
    public static string NotUtf8NotOpened(string fileName) => P(

        "未開啟 " + fileName + "：專案檔不是 UTF-8 編碼（請以 UTF-8 另存後再開啟）", fileName + " was not opened: the project file is not UTF-8 encoded (save it as UTF-8, then open it again)", fileName + " を開きませんでした：プロジェクトファイルが UTF-8 ではありません（UTF-8 で保存し直してから開いてください）");

    public static string Opened => P(

        "已開啟專案，可調整參數或執行計算。", "Project opened. You can adjust parameters or run the calculation.", "プロジェクトを開きました。パラメータの調整や計算の実行ができます。");

    public static string OpenedWithNote(string note) => P(

        "已開啟專案（" + note + "），可調整參數或執行計算。", "Project opened (" + note + "). You can adjust parameters or run the calculation.", "プロジェクトを開きました（" + note + "）。パラメータの調整や計算の実行ができます。");

    public static string ActionOpenOther => P(

        "開啟其他專案", "Opening another project", "別のプロジェクトを開く");

    /// <summary>
    /// The value is in the "description|pattern" form used by file dialog filters; the open and
    /// save filters word the description differently but both match only *.toml.
    /// </summary>
    public static string OpenFilter => P(

        "DalleRen 專案檔 (*.toml)|*.toml", "DalleRen project file (*.toml)|*.toml", "DalleRen プロジェクトファイル (*.toml)|*.toml");

    public static string SaveFilter => P(

        "hydro 專案檔 (*.toml)|*.toml", "hydro project file (*.toml)|*.toml", "hydro プロジェクトファイル (*.toml)|*.toml");

    public static string OpenFailed(string error) => P(

        "開啟失敗：" + error, "Failed to open: " + error, "開けませんでした：" + error);

    public static string StructuralApplyFailed(string error) => P(

        "結構變更套用失敗：" + error, "Failed to apply structural changes: " + error, "構造変更を適用できませんでした：" + error);

    /// <summary>捨棄手上成果前的確認訊息：列出會被丟掉的參數覆寫／結構變更／未存檔編輯這三類。</summary>
    public static string DiscardConfirm(int overrides, int structural, bool unsaved, string action)
    {
        // Only nonzero counts and a true flag add an item, and negative counts count as none. With
        // overrides=2, structural=0 and unsaved=true, the English list is "2 parameter
        // override(s); unsaved edits to the project file". If all three are empty, the parentheses
        // in the message are left empty.
        var items = new List<string>();
        if (overrides > 0) items.Add(P($"參數覆寫 {overrides} 項", $"{overrides} parameter override(s)", $"パラメータ上書き {overrides} 件"));
        if (structural > 0) items.Add(P($"結構變更 {structural} 項", $"{structural} structural change(s)", $"構造変更 {structural} 件"));
        if (unsaved) items.Add(P("專案檔內容未儲存", "unsaved edits to the project file", "プロジェクトファイルの未保存の編集"));
        // The separator differs by language: an ideographic comma for Chinese and Japanese, and a
        // semicolon with a space for English.
        var joined = string.Join(P("、", "; ", "、"), items);
        // The action text is inserted as the subject in the middle of the sentence, so a phrase
        // such as ActionOpenOther fits there.
        return P(
            $"目前專案有尚未寫入或儲存之變更（{joined}）。{action}將捨棄這些變更，是否繼續？",
            $"The current project has changes that have not been written back or saved ({joined}). {action} will discard these changes. Continue?",
            $"現在のプロジェクトには未反映または未保存の変更があります（{joined}）。{action}と、これらの変更は破棄されます。続行しますか？");
    }
}

internal static class MwRunText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string QueuedExport(string dir) => P(

        "工作進行中；完成後將確認最新設定並輸出至 " + dir, "A job is running; when it finishes, the latest settings will be confirmed and exported to " + dir, "処理中です。完了後に最新の設定を確認して " + dir + " へ出力します");

    public static string Computing => P(

        "計算中…", "Calculating…", "計算中…");

    public static string ComputingWithOverrides(int overrides) => P(

        $"計算中…（{overrides} 個參數覆寫）", $"Calculating… ({overrides} parameter overrides)", $"計算中…（パラメータ上書き {overrides} 件）");

    /// <summary>
    /// The N0 format adds group separators and no decimals according to the current culture, so
    /// 12345 ms is written as "12,345" under an English culture.
    /// </summary>
    public static string Cancelled(long ms, string stage) => P(

        $"已取消計算（{ms:N0} ms，進行至「{stage}」）；畫面保留上次結果", $"Calculation cancelled ({ms:N0} ms, stopped at “{stage}”); the previous results remain on screen", $"計算を中止しました（{ms:N0} ms、「{stage}」まで進行）。前回の結果をそのまま表示しています");

    /// <summary>
    /// Three optional suffixes follow the base text in a fixed order: overrides, fast mode, stale.
    /// With ms=1500, overrides=3, fast=true and stale=false, the English result is "Done (1,500
    /// ms), 3 parameter overrides; fast mode (…)".
    /// </summary>
    public static string Done(long ms, int overrides, bool fast, bool stale)

        => P($"完成（{ms:N0} ms）", $"Done ({ms:N0} ms)", $"完了（{ms:N0} ms）") + (overrides > 0 ? P($"，{overrides} 個參數覆寫", $", {overrides} parameter overrides", $"、パラメータ上書き {overrides} 件") : "")

           + (fast ? P("；快速模式（未算方案比較、敏感度、二維淹水）", "; fast mode (scenario comparison, sensitivity and 2D flood not calculated)", "；高速モード（ケース比較・感度分析・二次元氾濫は未計算）") : "")

           + (stale ? P("；設定已變更，結果待更新", "; settings have changed, results need updating", "；設定が変更されたため結果は更新待ちです") : "");

    public static string NotCompletedTitle => P(

        "計算未完成", "Calculation not completed", "計算が完了していません");

    public static string NotCompletedSub => P(

        "請依上方錯誤訊息修正後重算。", "Fix the problem described in the error message above, then run again.", "上のエラーメッセージに従って修正し、再計算してください。");

    public static string Failed(string error) => P(

        "計算失敗：" + error + "（已清除上次之結果）", "Calculation failed: " + error + " (the previous results were cleared)", "計算に失敗しました：" + error + "（前回の結果は消去しました）");

    public static string Cancelling => P(

        "取消中…（待目前步驟結束）", "Cancelling… (waiting for the current step to finish)", "中止しています…（現在の処理の終了待ち）");

    /// <summary>進度列文字；英日文按階段逐項翻譯，未列出的階段維持原文回退。</summary>
    public static string Progress(double fraction, string stage, string detail)

        => P($"計算中 {fraction * 100d:0}%　{stage}", $"Calculating {fraction * 100d:0}%  {StageName(stage)}", $"計算中 {fraction * 100d:0}%　{StageName(stage)}") + (detail.Length > 0 ? P("：" + detail, ": " + detail, "：" + detail) : "");

    /// <summary>
    /// An exact table match is tried first, then the numbered scenario pattern, and otherwise the
    /// raw stage text is returned. For "方案比較與敏感度 3／12", English gets "Scenario comparison &amp;
    /// sensitivity 3/12". Progress's Chinese variant uses the raw stage, but all of P's arguments
    /// are evaluated first, so this method still runs under a Chinese UI. In that case it returns
    /// the ja value, which is not used.
    /// </summary>
    static string StageName(string stage)
    {
        if (Stages.TryGetValue(stage, out var pair))
            return UiI18n.IsEn ? pair.en : pair.ja;
        var m = ScenarioStage.Match(stage);
        if (m.Success)
            return P($"方案比較與敏感度 {m.Groups[1].Value}／{m.Groups[2].Value}",
                     $"Scenario comparison & sensitivity {m.Groups[1].Value}/{m.Groups[2].Value}",
                     $"代替案比較・感度分析 {m.Groups[1].Value}／{m.Groups[2].Value}");
        return stage;
    }

    /// <summary>
    /// Ordinal comparison means a key matches only when it is character-for-character identical to
    /// the stage text the caller passes.
    /// </summary>
    static readonly Dictionary<string, (string en, string ja)> Stages = new(StringComparer.Ordinal)
    {
        ["3D 場景與計算書"] = ("3D scene & calculation report", "3D シーン・計算書"),
        ["二維淹水模擬"] = ("2D flood simulation", "2D 浸水シミュレーション"),
        ["出流管制"] = ("Runoff control", "流出抑制"),
        ["地形與 GIS"] = ("Terrain & GIS", "地形・GIS"),
        ["水土保持"] = ("Soil and water conservation", "水土保持"),
        ["方案比較與敏感度"] = ("Scenario comparison & sensitivity", "代替案比較・感度分析"),
    };

    /// <summary>
    /// The pattern is anchored, takes only digits and needs one ASCII space and a full-width slash.
    /// The bare stage name without counters is caught by the table lookup before this pattern is
    /// tried.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ScenarioStage = new(@"^方案比較與敏感度 (\d+)／(\d+)$");

    /// <summary>
    /// This is the wording for the unattended export path, which asks for activation or an upgrade
    /// and offers no interactive choice.
    /// </summary>
    public static string ExportNotEntitledUnattended => P(

        "目前專案尚未具備有效正式匯出授權；請啟用或升級涵蓋本領域之正式授權。", "This project does not have a valid license for formal export yet; activate or upgrade to a full license that covers this field.", "このプロジェクトには正式出力に有効なライセンスがまだありません。この分野を含む正式ライセンスを有効化またはアップグレードしてください。");

    public static string TrialExportNotice => P(

        "試用評估版：視窗內預覽完全免費；正式無浮水印匯出與複製請啟用正式授權（亦可一鍵打包採購呈核包）。", "Trial edition: in-window preview is completely free; activate a full license for formal watermark-free export and copying (you can also package a purchase approval bundle in one click).", "評価版：画面内のプレビューは無料です。透かしなしの正式出力とコピーには正式ライセンスを有効化してください（購入稟議用パッケージもワンクリックで作成できます）。");

    /// <summary>
    /// This is used when the license covers a single discipline but the project includes
    /// cross-discipline or coupled items.
    /// </summary>
    public static string SingleFieldNotCovered => P(

        "目前單科授權未涵蓋本專案之跨科或高階耦合項目；請補差價升級全功能旗艦版後輸出無浮水印正式成果。", "Your single-discipline license does not cover this project's cross-discipline or advanced coupled items; pay the difference to upgrade to the full Pro edition and export watermark-free formal deliverables.", "現在の単一分野ライセンスは、このプロジェクトの分野横断・高度連成項目を対象としていません。差額を支払って全機能プロ版にアップグレードすると、透かしなしの正式成果を出力できます。");

    /// <summary>
    /// The body ends in a yes/no question about opening the license screen, so it needs a dialog
    /// that offers both answers.
    /// </summary>
    public static string UpgradePromptBody => P(

        "本專案包含跨分科或高階耦合分析項目（例如二維淹水耦合、建築基地保水、防砂壩、非飽和滲流邊坡或全基地土方平衡），超出目前本機單科授權之正式匯出範圍。\n\n視窗內計算與圖面檢視完全免費開放；若需匯出無浮水印正式簽證成果，請補差價升級為「全功能旗艦版（pro）」。\n\n是否立即開啟「關於與授權管理」進行升級或更換授權？", "This project contains cross-discipline or advanced coupled analysis items (such as 2D flood coupling, building site water retention, check dams, unsaturated seepage slopes or site-wide earthwork balance), which are beyond the formal export scope of the single-discipline license on this computer.\n\nCalculation and drawing review in the window are completely free; to export watermark-free formal certification deliverables, pay the difference and upgrade to the full Pro edition (pro).\n\nOpen “About & License” now to upgrade or change the license?", "このプロジェクトには、分野横断または高度な連成解析項目（二次元氾濫の連成、建築敷地の保水、砂防堰堤、不飽和浸透斜面、敷地全体の土量バランスなど）が含まれており、このコンピューターの単一分野ライセンスによる正式出力の範囲を超えています。\n\n画面内での計算と図面の確認は無料です。透かしなしの正式な技師認証成果を出力するには、差額を支払って「全機能プロ版（pro）」にアップグレードしてください。\n\n今すぐ「バージョン情報とライセンス管理」を開いて、アップグレードまたはライセンスの変更を行いますか？");

    public static string UpgradePromptTitle => P(

        "單科授權範圍提示 — 升級全功能旗艦版", "Single-discipline license scope — upgrade to Pro", "単一分野ライセンスの範囲 — プロ版へのアップグレード");

    /// <summary>
    /// The title warns that files with matching names in the chosen folder are updated rather than
    /// kept alongside the new ones.
    /// </summary>
    public static string ExportFolderTitle => P(

        "輸出檔案 — 選擇資料夾（同名輸出檔將更新）", "Export files — choose a folder (existing output files with the same names will be updated)", "ファイル出力 — フォルダーを選択（同名の出力ファイルは更新されます）");

    /// <summary>
    /// The quoted command label differs between languages, so each must match the wording of the
    /// export command in its own menu.
    /// </summary>
    public static string NotExportedYet => P(

        "尚未輸出檔案（請先「輸出全部檔案」）", "No files have been exported yet (use “Export...” first)", "まだファイルを出力していません（先に「成果出力...」を実行してください）");
}
