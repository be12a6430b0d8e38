/*
 * Supplies fixed notices and button text explaining that the calculation report language follows
 * the project market, not the interface language. Each property passes Chinese, English and
 * Japanese wording through P to UiI18n.Pick, so the notice is shown in the interface language. The
 * properties are recomputed on every access, so a language switch takes effect the next time they
 * are read.
 */
#nullable enable
// 計算書語言提醒文字：計算書語言依專案市場而定，不隨介面語言改變。

namespace HydroStudio;

internal static class ReportMarketNoteText
{
    private static string P(string zh,string en,string ja)=>UiI18n.Pick(zh,en,ja);

    /// <summary>
    /// The Taiwan notice sends users to the overseas examples, or to the [jurisdiction] setting,
    /// when they need English or Japanese.
    /// </summary>
    public static string TaiwanReport=>P("本計算書為繁體中文：計算書語言依專案市場（臺灣，送審版），不隨介面語言改變。需要英文或日文計算書時，請開啟海外市場範例（美國、英國、日本），或於參數面板之 [jurisdiction] 切換專案市場。"
        ,"This calculation report is in Traditional Chinese: the report language follows the project market (Taiwan, submission version for Taiwanese authorities), not the interface language. For a report in English or Japanese, open an overseas market example (United States, United Kingdom or Japan), or change the project market in [jurisdiction] in the parameter panel."
        ,"この計算書は繁体字中国語です。計算書の言語はインターフェースの言語ではなくプロジェクトの市場（台湾・審査提出版）に従います。英語または日本語の計算書が必要な場合は、海外市場のサンプル（米国・英国・日本）を開くか、パラメータパネルの [jurisdiction] でプロジェクトの市場を切り替えてください。");
    /// <summary>
    /// The Japan notice offers only English as the alternative report language.
    /// </summary>
    public static string JapanReport=>P("本計算書為日文：計算書語言依專案市場（日本），不隨介面語言改變。需要英文計算書時，請開啟美國或英國市場範例，或於參數面板之 [jurisdiction] 切換專案市場。"
        ,"This calculation report is in Japanese: the report language follows the project market (Japan), not the interface language. For a report in English, open a United States or United Kingdom market example, or change the project market in [jurisdiction] in the parameter panel."
        ,"この計算書は日本語です。計算書の言語はインターフェースの言語ではなくプロジェクトの市場（日本）に従います。英語の計算書が必要な場合は、米国または英国の市場のサンプルを開くか、パラメータパネルの [jurisdiction] でプロジェクトの市場を切り替えてください。");
    public static string ExamplesButton=>P("📚 海外市場範例…","📚 Overseas examples…","📚 海外市場のサンプル…");
    public static string ExamplesButtonTip=>P("開啟範例目錄之「海外市場」分類（美國、英國、日本之範例專案，計算書為英文或日文）"
        ,"Open the “Overseas Markets” category of the example catalog (example projects for the United States, the United Kingdom and Japan, with reports in English or Japanese)"
        ,"サンプル集の「海外市場」分類を開きます（米国・英国・日本のサンプルプロジェクト。計算書は英語または日本語）");
}
