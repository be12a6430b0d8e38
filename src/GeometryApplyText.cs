/*
 * Supplies the button captions and the nothing-to-apply message for the geometry apply dialog.
 * Each property hands its Chinese, English and Japanese text to UiI18n.Pick through P, and is
 * re-evaluated on every read.
 */
#nullable enable

namespace HydroStudio;

/// <summary>幾何套用對話框的界面文字，依「語言設定」分流。</summary>
internal static class GeometryApplyText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string Apply => P("套用", "Apply", "適用");
    public static string Close => P("關閉", "Close", "閉じる");
    public static string Cancel => P("取消", "Cancel", "キャンセル");
    public static string NothingToApply => P(
        "此專案沒有可套用之參數或元件（量測結果已顯示於地圖）。",
        "This project has no parameters or elements to apply this to (the measurement is shown on the map).",
        "このプロジェクトには適用できるパラメータや要素がありません（計測結果は地図に表示されています）。");
}
