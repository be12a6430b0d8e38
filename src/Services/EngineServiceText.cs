/*
 * Holds fixed fallback error texts for the calculation-core wrapper; each property calls P on
 * every read, so its text follows whatever language UiI18n.Pick selects at that moment.
 */
namespace HydroStudio.Services;

/// <summary>引擎包裝層的退路錯誤訊息（回應為 JSON null 或無法解讀時）。</summary>
internal static class EngineServiceText
{
    /// <summary>
    /// Short alias that keeps each message on one line; the arguments go in the order Chinese,
    /// English, Japanese, as UiI18n.Pick takes them.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string ToolListEmpty => P("計算核心未回傳工具清單", "Calculation core returned no tool list", "計算コアがツール一覧を返しませんでした");
    public static string ToolRunEmpty => P("計算核心未回傳工具計算結果", "Calculation core returned no tool result", "計算コアがツール結果を返しませんでした");
    public static string ParamSchemaEmpty => P("計算核心未回傳參數 schema", "Calculation core returned no parameter schema", "計算コアがパラメータスキーマを返しませんでした");
    public static string TomlEditEmpty => P("計算核心未回傳編輯結果", "Calculation core returned no edit result", "計算コアが編集結果を返しませんでした");
    public static string CheckProjectEmpty => P("計算核心未回傳專案檢核結果", "Calculation core returned no project check", "計算コアがプロジェクトチェック結果を返しませんでした");
    public static string NewElementEmpty => P("計算核心未回傳新元素描述", "Calculation core returned no new-element description", "計算コアが新規要素の説明を返しませんでした");
    public static string CoreResponseInvalid => P("計算核心回應無法解讀", "Calculation core response could not be read", "計算コアの応答を解釈できません");
}
