/*
 * Supplies the strings for the confirmations shown while the window is closing: work still
 * running, unsaved changes, and an open scratchpad draft, each as a message plus a caption. Every
 * member passes its Chinese, English and Japanese text to UiI18n.Pick through P. Each is an
 * expression body, so every read calls Pick again and nothing is cached here.
 */
namespace HydroStudio;

/// <summary>
/// 關閉確認對話框的 UI 文字，依目前語系以 UiI18n.Pick 選取中文、英文或日文。
/// </summary>
internal static class CloseConfirmText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string RunningMessage => P(
        "計算或輸出仍在進行。現在關閉會中止工作，輸出檔可能尚未完成。確定關閉？",
        "A calculation or export is still running. Closing now stops the work, and the exported files may be incomplete. Close anyway?",
        "計算または出力がまだ実行中です。今閉じると処理が中止され、出力ファイルが不完全になる可能性があります。閉じてもよろしいですか？");
    public static string RunningCaption => P("計算進行中", "Calculation in progress", "計算実行中");
    public static string UnsavedMessage => P(
        "專案有未儲存的變更。關閉前要儲存嗎？",
        "The project has unsaved changes. Save before closing?",
        "プロジェクトに未保存の変更があります。閉じる前に保存しますか？");
    public static string UnsavedCaption => P("儲存專案", "Save project", "プロジェクトの保存");

    /// <summary>
    /// The draft title is spliced into all three variants. The bullets spell out Yes, No and
    /// Cancel, so they must keep matching the buttons of the dialog that shows them.
    /// </summary>
    public static string ScratchpadMessage(string title) => P(
        "目前開啟的是免建案試作草稿「" + title + "」。\n" +
        "關閉視窗前要將它另存為正式專案嗎？\n\n" +
        "• 是：另存打包為正式專案（一併收攏外部圖資）\n" +
        "• 否：捨棄試作草稿（自動乾淨清除暫存檔）\n" +
        "• 取消：返回繼續編輯",
        "The open document is the scratchpad draft “" + title + "”.\n" +
        "Save it as a project before closing the window?\n\n" +
        "• Yes: save it as a project (external data is collected too)\n" +
        "• No: discard the scratchpad draft (its temporary files are deleted)\n" +
        "• Cancel: go back and keep editing",
        "現在開いているのは試作ドラフト「" + title + "」です。\n" +
        "ウィンドウを閉じる前に正式なプロジェクトとして保存しますか？\n\n" +
        "• はい：正式なプロジェクトとして保存します（外部データもまとめます）\n" +
        "• いいえ：試作ドラフトを破棄します（一時ファイルは自動削除）\n" +
        "• キャンセル：戻って編集を続けます");
    public static string ScratchpadCaption => P("關閉試作模式", "Close scratchpad mode", "試作モードを閉じる");
}
