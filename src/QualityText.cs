/*
 * Supplies the display text for the data-quality report and FAQ views. Each member chooses its
 * wording through P and UiI18n.Pick, and the class holds no shared state.
 */
namespace HydroStudio;

/// <summary>資料品質檢查報告／常見問題 FAQ 的顯示用語（依介面語言切換；
/// 檢查訊息本身是程式計算的結果、不翻譯）。</summary>
internal static class QualityText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string UnknownError => P("未知錯誤", "Unknown error", "不明なエラー");

    public static string OpenProjectFirst => P("請先開啟專案", "Open a project first", "先にプロジェクトを開いてください");

    public static string SaveAsMarkdown => P(
        "另存為 Markdown…", "Save as Markdown…", "Markdown として保存…");

    /// <summary>
    /// Uses the same pipe-separated Filter layout as the other file dialogs, with Markdown first
    /// and all files second. Only the all-files description is translated.
    /// </summary>
    public static string MarkdownFilter => P(
        "Markdown (*.md)|*.md|所有檔案 (*.*)|*.*",
        "Markdown (*.md)|*.md|All files (*.*)|*.*",
        "Markdown (*.md)|*.md|すべてのファイル (*.*)|*.*");

    /// <summary>
    /// In English the path opens the sentence, while Chinese and Japanese place it mid-sentence.
    /// </summary>
    public static string ParamNotFound(string path) => P(
        "參數面板中找不到 " + path, path + " was not found in the parameter panel", "パラメータパネルに " + path + " が見つかりません");

    public static string ParamFocused(string path, string label) => P(
        "參數 " + path + "：" + label, "Parameter " + path + ": " + label, "パラメータ " + path + "：" + label);

    /// <summary>逐項摘要的分隔符號（中文全形、英日半形）。</summary>
    public static string Separator => P("；", "; ", "；");
}
