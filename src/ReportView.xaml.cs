/*
 * Holds the report view's localized text: a notice for when copying is blocked, the default header
 * title, a trial watermark line and a placeholder for the engineer's signature. Each is passed as
 * Chinese, English and Japanese to UiI18n.Pick through P.
 */
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

internal static class ReportViewText
{
    private static string P(string zh, string en, string ja)
    {
        return UiI18n.Pick(zh, en, ja);
    }

    /// <summary>
    /// Like the other properties, this body runs again on every read, so the notice reflects
    /// whatever UiI18n.Pick returns at that time.
    /// </summary>
    public static string CopyBlocked =>
        P("試用評估或未涵蓋授權狀態僅開放視窗預覽；啟用正式授權後即自動開放計算書文字複製與無浮水印匯出。",
          "In the trial edition, or when the license does not cover this project, the report can only be previewed. Activate a full license to enable copying report text and exporting without a watermark.",
          "評価版、またはこのプロジェクトがライセンス対象外の場合は画面でのプレビューのみ可能です。正式ライセンスを有効にすると、計算書のテキストのコピーと透かしなしの出力ができるようになります。");

    public static string DefaultHeaderTitle =>
        P("DalleRen 工程計算書", "DalleRen Calculation Report", "DalleRen 計算書");

    public static string TrialWatermark =>
        P("試用評估樣張 ‧ 非供技師簽證送審 ‧ DalleRen",
          "Trial edition sample ‧ Not for PE certification or submission ‧ DalleRen",
          "評価版サンプル ‧ 技師認証・審査提出には使用できません ‧ DalleRen");

    public static string EngineerPlaceholder =>
        P("（簽名／執業圖記）", "(Signature / PE seal)", "（署名・職印）");
}
