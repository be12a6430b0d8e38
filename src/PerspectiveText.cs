/*
 * Holds the three-language text for the module perspective selector: module category names, the
 * toolbar capsule and menu titles, and the custom-perspective dialog. The category members return
 * all three languages as a tuple instead of calling Pick, so the caller chooses the language when
 * it reads them. Every other member goes through P, so its text follows the language active at the
 * moment of the call.
 */
namespace HydroStudio;

// 專家視角／自訂視角：模組分類、預設組合、自訂對話三語字串（toolbar 導向）
internal static class PerspectiveText
{
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---- 模組分類 ----
    public static (string Zh, string En, string Ja) CatTerrain => ("地形與土方", "Terrain & earthwork", "地形・土工");
    public static (string Zh, string En, string Ja) CatUrbanHydro => ("都市水文與管網", "Urban hydrology & networks", "都市水文・管網");
    public static (string Zh, string En, string Ja) CatSwcSabo => ("水土保持與砂防", "Soil & water conservation and sabo", "水土保持・砂防");
    public static (string Zh, string En, string Ja) CatBridgeRoad => ("橋梁與道路工程", "Bridges & roads", "橋梁・道路");
    public static (string Zh, string En, string Ja) CatGeotech => ("大地與基礎配筋", "Geotechnical & foundation reinforcement", "地盤・基礎配筋");
    public static (string Zh, string En, string Ja) CatCarbonCost => ("淨零碳排與預算方案", "Net-zero carbon, cost & scenarios", "ネットゼロ・積算・ケース");

    // ---- 視角膠囊與選單 ----
    public static string RetainedBadge => P("本案含已填資料", "Has data in this project", "本案に入力済みデータあり");
    /// <summary>
    /// count is the number of selected modules, and the trailing ▾ marks the capsule as a dropdown.
    /// </summary>
    public static string CapsuleCustom(int count) => P($"🎯 視角：自訂組合 ({count}) ▾", $"🎯 View: Custom ({count}) ▾", $"🎯 ビュー：カスタム ({count}) ▾");
    public static string Capsule(string badge) => P($"🎯 視角：{badge} ▾", $"🎯 View: {badge} ▾", $"🎯 ビュー：{badge} ▾");
    public static string FullExpertTitle => P("⑥ 全展開專家視角", "⑥ Full expert view", "⑥ 全展開エキスパート表示");
    public static string CustomTitle(int count) => P($"⑦ 自訂專屬視角組合（已選 {count} 模組）", $"⑦ Custom perspective ({count} modules selected)", $"⑦ カスタムビュー（{count} モジュール選択）");

    // ---- 自訂專屬視角對話框 ----
    public static string DialogTitle => P("自訂專屬標案視角組合", "Custom project perspective", "カスタム案件ビュー");
    /// <summary>
    /// badge is quoted inside the explanation so the dialog names the same mark the module list
    /// shows.
    /// </summary>
    public static string DialogIntro(string badge) => P(
        $"勾選本標案常用之專業工程模組。未勾選之空白模組將智慧收合降噪；若專案檔內已有非預設填寫數據，系統仍會自動保留顯示並標註「{badge}」，絕不遺失任何參數。",
        $"Check the engineering modules this project uses. Unchecked empty modules are collapsed to reduce clutter; modules that already contain non-default data in the project file stay visible and are marked \"{badge}\", so no parameter is lost.",
        $"この案件で使用する技術モジュールを選択してください。選択していない空のモジュールは折りたたんで表示を簡素化します。プロジェクトファイルに既定値以外のデータがあるモジュールは自動的に表示を残して「{badge}」と表示するため、パラメータが失われることはありません。");
    public static string SelectAll => P("全選全部模組", "Select all modules", "すべてのモジュールを選択");
    public static string ApplyPreset(string badge) => P($"套用{badge}", $"Apply {badge}", $"{badge}を適用");
    public static string ModuleWithBadge(string title, string badge) => P($"{title}（{badge}）", $"{title} ({badge})", $"{title}（{badge}）");
    public static string PathPrefixTip(string prefixes) => P($"路徑前綴：{prefixes}", $"Path prefixes: {prefixes}", $"パス接頭辞：{prefixes}");
    public static string Cancel => P("取消", "Cancel", "キャンセル");
    public static string ApplyCustom => P("套用自訂視角", "Apply custom perspective", "カスタムビューを適用");
    /// <summary>
    /// Shown when the dialog is applied with no module checked.
    /// </summary>
    public static string NeedOneModule => P("請至少勾選一個工程模組。", "Select at least one engineering module.", "技術モジュールを 1 つ以上選択してください。");
}
