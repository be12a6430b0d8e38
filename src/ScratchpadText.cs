/*
 * Provides the scratchpad texts: the toolbar menu and its tips, the file-open dialog title and
 * filter, the card-switch, attach, discard and save buttons, and the welcome panel and banner.
 * Each member sends its Chinese, English and Japanese strings through P to UiI18n.Pick. The only
 * texts built from arguments are the banner summary and the card-open link.
 */
using System.Linq;

namespace HydroStudio;

/// <summary>
/// 免建案試作畫布的 UI 文字，依目前語系以 UiI18n.Pick 選取中文、英文或日文。
/// </summary>
internal static class ScratchpadText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string TopButton => P("⚡ 快速試作 ▾", "⚡ Quick scratchpad ▾", "⚡ クイック試作 ▾");
    /// <summary>
    /// The five card names listed here also appear in SwitchCardTip. Keeping the two lists the same
    /// stops the tips from naming different cards.
    /// </summary>
    public static string TopButtonTip => P(
        "免建專案、免選資料夾！一鍵開啟五張單體試作卡（地形淹水、邊坡、擋土牆、涵洞滯洪、排水管網）或掛載外部圖資",
        "No project or folder needed: open one of five single-element scratchpad cards (terrain flooding, slope, retaining wall, culvert & detention pond, drainage network) or attach external data",
        "プロジェクトもフォルダーも不要です。5 種の単体試作カード（地形浸水・斜面・擁壁・カルバートと調整池・排水管網）を開くか、外部データを追加します");
    public static string BrowseFromFileMenu => P(
        "📂 從檔案開啟試作（DEM / Shapefile / GeoJSON / CSV）…",
        "📂 Open a scratchpad from a file (DEM / Shapefile / GeoJSON / CSV)…",
        "📂 ファイルから試作を開く（DEM / Shapefile / GeoJSON / CSV）…");
    public static string BrowseDialogTitle => P(
        "選取地形、向量圖資或測點檔直接開啟免建案試作",
        "Choose terrain, vector or survey point files to open as a scratchpad",
        "地形・ベクター・測点ファイルを選んで試作として開く");
    /// <summary>
    /// Holds two filter entries, each a description and a pattern separated by pipes, with the
    /// patterns inside one entry separated by semicolons. The patterns are identical across
    /// languages; only the descriptions differ. The second entry accepts every file.
    /// </summary>
    public static string BrowseDialogFilter => P(
        "支援之空間與水文圖資 (*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf)|*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf|所有檔案 (*.*)|*.*",
        "Supported spatial and hydrology data (*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf)|*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf|All files (*.*)|*.*",
        "対応する空間・水文データ (*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf)|*.tif;*.tiff;*.asc;*.shp;*.geojson;*.csv;*.xyz;*.dxf|すべてのファイル (*.*)|*.*");

    public static string SwitchCardButton => P("⚡ 切換試作卡 ▾", "⚡ Switch card ▾", "⚡ 試作カード切替 ▾");
    public static string SwitchCardTip => P(
        "快速切換五張單體免建案試作卡（地形淹水、邊坡、擋土牆、涵洞滯洪、排水管網）",
        "Switch between the five single-element scratchpad cards (terrain flooding, slope, retaining wall, culvert & detention pond, drainage network)",
        "5 種の単体試作カード（地形浸水・斜面・擁壁・カルバートと調整池・排水管網）を切り替えます");
    public static string AttachDataButton => P("📂 掛載圖資…", "📂 Attach data…", "📂 データ追加…");
    /// <summary>
    /// Attaching is described as made without copying files. PromoteTip describes the copy that
    /// happens only when the draft is saved as a project.
    /// </summary>
    public static string AttachDataTip => P(
        "選取外部 .tif/.asc/.shp/.geojson/.csv/.xyz 零複製掛載至試作畫布（亦可直接將檔案拖入視窗）",
        "Attach external .tif/.asc/.shp/.geojson/.csv/.xyz files to the scratchpad without copying them (you can also drag files into the window)",
        "外部の .tif/.asc/.shp/.geojson/.csv/.xyz をコピーせずに試作キャンバスへ追加します（ファイルをウィンドウにドラッグすることもできます）");
    public static string DiscardDraftButton => P("🗑 捨棄草稿", "🗑 Discard draft", "🗑 ドラフト破棄");
    public static string DiscardDraftTip => P(
        "捨棄此份試作草稿並乾淨刪除暫存資料夾",
        "Discard this scratchpad draft and delete its temporary folder",
        "この試作ドラフトを破棄し、一時フォルダーを削除します");
    public static string PromoteButton => P("💾 另存為正式專案…", "💾 Save as project…", "💾 正式プロジェクトとして保存…");
    public static string PromoteTip => P(
        "Ctrl+S：選擇目標資料夾，自動將試作 .toml 與期間拖入之外部 DEM／Shapefile（含附屬檔）整包複製收攏為正式專案！",
        "Ctrl+S: choose a destination folder; the scratchpad .toml and every external DEM/Shapefile you dropped in (with sidecar files) are copied together into a project.",
        "Ctrl+S：保存先フォルダーを選ぶと、試作 .toml と途中で追加した外部 DEM／Shapefile（付属ファイルを含む）をまとめてコピーし、正式なプロジェクトにします。");

    // ---- 歡迎面板 ----
    public static string BannerTitle => P(
        "⚡ 試作模式（免建案暫存草稿）",
        "⚡ Scratchpad mode (temporary draft, no project needed)",
        "⚡ 試作モード（プロジェクト不要の一時ドラフト）");

    /// <summary>
    /// A count of zero or less selects the hint about dragging files in; any positive count is
    /// reported. For example, title "Draft" and 2 gives "“Draft” · 2 external dataset(s) attached
    /// (...)". The title sits in corner brackets in Chinese and Japanese and in curly quotes in
    /// English.
    /// </summary>
    public static string BannerSummary(string title, int external) =>
        external <= 0
            ? P("「" + title + "」 · 可直接拖入 .tif／.shp／.csv 圖資秒開，按 Ctrl+S 隨時轉正",
                "“" + title + "” · drag in .tif/.shp/.csv data to open it instantly; press Ctrl+S to save as a project at any time",
                "「" + title + "」 · .tif／.shp／.csv をドラッグするとすぐに開けます。Ctrl+S でいつでも正式なプロジェクトにできます")
            : P($"「{title}」 · 已掛載 {external} 組外部圖資（另存轉正時將自動整包收攏並改為相對路徑）",
                $"“{title}” · {external} external dataset(s) attached (collected and switched to relative paths when you save it as a project)",
                $"「{title}」 · 外部データ {external} 組を追加済み（正式保存時に自動で集約し、相対パスに変更します）");

    public static string WelcomeBrowseButton => P(
        "📂 選取外部 DEM／Shapefile 秒開…",
        "📂 Open an external DEM/Shapefile…",
        "📂 外部 DEM／Shapefile を開く…");

    public static string WelcomeTitle => P(
        "⚡ 免建專案・快速試作（即開即算，亦可直接將 .tif / .shp / .geojson / .csv 拖入視窗！）",
        "⚡ Quick scratchpad, no project needed (calculate right away, or drag .tif / .shp / .geojson / .csv files into the window)",
        "⚡ プロジェクト不要のクイック試作（すぐに計算できます。.tif / .shp / .geojson / .csv をウィンドウにドラッグすることもできます）");

    public static string WelcomeDescription => P(
        "無須先建立專案資料夾，點選任一單體試作卡立即進入對應視圖試算；滿意後按 Ctrl+S 一鍵打包轉正並自動收攏外部圖資：",
        "No project folder needed. Pick a single-element card to start calculating in the matching view; when you are happy with it, press Ctrl+S to save it as a project with all external data collected:",
        "プロジェクトフォルダーを作らずに、単体試作カードを選ぶと対応するビューですぐに試算できます。納得したら Ctrl+S で外部データをまとめて正式なプロジェクトとして保存します：");
    /// <summary>
    /// badge is inserted as given in all three variants, inside 【】 in Chinese and Japanese and
    /// inside curly quotes in English.
    /// </summary>
    public static string CardOpen(string badge) =>
        P("→ 立即開啟【" + badge + "】試算", "→ Open “" + badge + "” now", "→【" + badge + "】をすぐに試算");
}
