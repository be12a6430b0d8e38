/*
 * Translates a user interface written in Traditional Chinese into English or Japanese by rewriting
 * string properties of live WPF elements and string resources. Whole strings go through an exact
 * lookup, while composed strings such as parameter labels and group paths go through that lookup
 * and then a longest-first phrase substitution. LocalizeVisualTree walks the element tree
 * breadth-first and hands each node to LocalizeElement, which sends every writable string through
 * ResolveText. ResolveText records each element's Chinese original and last written value in
 * attached properties, so a later pass, including one back to zh-TW, translates from the original
 * rather than from earlier output. LocalizeStringResources works apart from the tree, swapping a
 * single overlay dictionary for i18n.* resource keys. Set CurrentLanguage before calling either
 * entry point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static HydroStudio.UiI18n.TextTracking;

namespace HydroStudio;

/// <summary>
/// 多語系『自動文字替換』核心引擎。
/// UI 以繁體中文撰寫，切換 en / ja 時翻譯分兩層：
///   1. 整段文字以 <see cref="ExactUiMap"/> 精確對照表翻譯。
///   2. 執行期合成的字串經 <see cref="TranslateText"/> 以字典 + 片語表逐片替換。
/// <see cref="LocalizeVisualTree"/> 走訪視覺樹，逐一翻譯文字、提示、標頭、欄名與右鍵選單。
///
/// 元件屬性寫入均記錄原文與最後寫入值，內容被程式改寫且含中文時視為新原文重新翻譯；
/// 改寫為不含中文的內容則放棄追蹤、不覆寫。
/// </summary>
internal static class UiI18n
{
    /// <summary>
    /// The Is* properties below compare this value case-insensitively. Any value other than the
    /// three recognised names makes IsZh, IsEn and IsJa all false. In that case Pick returns the
    /// Chinese argument, but the table-based translators fall through to the Japanese column.
    /// </summary>
    public static string CurrentLanguage { get; set; } = "zh-TW";

    /// <summary>
    /// The comparison is ordinal and ignores case, so "en" and "EN" both select English.
    /// </summary>
    public static bool IsZh => string.Equals(CurrentLanguage, "zh-TW", StringComparison.OrdinalIgnoreCase);
    public static bool IsEn => string.Equals(CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);
    public static bool IsJa => string.Equals(CurrentLanguage, "ja", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Chooses among three literal strings with no lookup table and no WPF. For example, with
    /// CurrentLanguage "ja" it returns ja, and with "zh-TW" or an unrecognised value it returns zh.
    /// </summary>
    public static string Pick(string zh, string en, string ja) => IsEn ? en : (IsJa ? ja : zh);

    // ---- 每個元素的原文／最後寫入值追蹤 ----
    private static DependencyProperty RegisterText(string name) =>
        DependencyProperty.RegisterAttached(name, typeof(string), typeof(UiI18n), new PropertyMetadata(null));
    // The tracking properties sit in their own class so Pick and the phrase tables load without
    // WPF (the unit tests run where WPF is not installed); they register on first use.
    internal static class TextTracking
    {
        /// <summary>
        /// Each slot has a pair. OriginalZh* holds the Chinese text first seen on that element, and
        /// LastSet* holds the value ResolveText last wrote. Both default to null, and a null
        /// original means the slot is untracked. The rest of the class names these fields
        /// unqualified through the using static directive.
        /// </summary>
        internal static readonly DependencyProperty OriginalZhTextProperty = RegisterText("OriginalZhText");
        internal static readonly DependencyProperty LastSetTextProperty = RegisterText("LastSetText");
        internal static readonly DependencyProperty OriginalZhTipProperty = RegisterText("OriginalZhTip");
        internal static readonly DependencyProperty LastSetTipProperty = RegisterText("LastSetTip");
        internal static readonly DependencyProperty OriginalZhHeaderProperty = RegisterText("OriginalZhHeader");
        internal static readonly DependencyProperty LastSetHeaderProperty = RegisterText("LastSetHeader");
        /// <summary>
        /// Column headers are tracked on the DataGridColumn object itself, which is a
        /// DependencyObject that is not part of the visual tree.
        /// </summary>
        internal static readonly DependencyProperty OriginalZhColHeaderProperty = RegisterText("OriginalZhColHeader");
        internal static readonly DependencyProperty LastSetColHeaderProperty = RegisterText("LastSetColHeader");
        internal static readonly DependencyProperty OriginalZhAutomationNameProperty = RegisterText("OriginalZhAutomationName");
        internal static readonly DependencyProperty LastSetAutomationNameProperty = RegisterText("LastSetAutomationName");
    }

    // ---- 精確對照表 ----
    private static readonly Dictionary<string, (string En, string Ja)> ExactUiMap = BuildExactUiMap();

    /// <summary>
    /// Builds the whole-string table used by TryTranslateExact and by the first step of
    /// TranslateText. Keys are compared ordinally, so punctuation, full-width characters, emoji and
    /// inner spaces must match exactly. Only outer whitespace is forgiven, and only by
    /// TryTranslateExact. Several Chinese keys may share one English value. That is harmless
    /// because ResolveText always translates from the element's stored original, never back from
    /// English.
    /// </summary>
    private static Dictionary<string, (string En, string Ja)> BuildExactUiMap()
    {
        var d = new Dictionary<string, (string En, string Ja)>(StringComparer.Ordinal);
        // Assigns through the indexer, so if a key were Put twice the later line would win.
        void Put(string zh, string en, string ja) => d[zh] = (en, ja);
        // TryAdd keeps whatever is already present, so entries arriving through this helper cannot
        // replace a translation written with Put.
        void PutIfAbsent(string zh, string en, string ja) => d.TryAdd(zh, (en, ja));
        // 與 XAML 硬稿相同的繁體中文 → 英文／日文
        Put("\u8A66\u7528\u8A55\u4F30\u7248", "Trial Edition", "\u8A55\u4FA1\u7248");
        Put("\u5c1a\u672a\u958b\u555f\u5c08\u6848", "No Project Open", "\u30d7\u30ed\u30b8\u30a7\u30af\u30c8\u672a\u9078\u629e");
        Put("\u6c34\u5229\u8207\u6c34\u571f\u4fdd\u6301 · \u8a2d\u8a08\u3001\u6aa2\u6838\u3001\u4ea4\u4ed8", "Hydraulic, SWC & Geotech · Design, Check & Deliver", "河川・砂防・地盤 · 設計・照査・納品");
        Put("\u65b0\u5c08\u6848…", "New...", "\u65b0\u898f...");
        Put("\u958b\u555f\u5c08\u6848", "Open", "\u958b\u304f");
        Put("\u958b\u555f\u5c08\u6848…", "Open Project...", "\u30d7\u30ed\u30b8\u30a7\u30af\u30c8\u3092\u958b\u304f...");
        Put("\u6700\u8fd1 ▾", "Recent ▾", "\u5c65\u6b74 ▾");
        Put("\u7bc4\u4f8b\u76ee\u9304", "Examples", "\u30b5\u30f3\u30d7\u30eb\u96c6");
        // The emoji prefix is part of the key. A label holding only the two-character word without
        // the emoji would need an entry of its own.
        Put("📚 範例", "📚 Examples", "📚 サンプル");
        Put("\u5132\u5b58\u8b8a\u66f4", "Save", "\u4fdd\u5b58");
        Put("\u53e6\u5b58\u65b0\u6a94…", "Save As...", "\u5225\u540d\u4fdd\u5b58...");
        Put("\u8f38\u51fa\u6a94\u6848…", "Export...", "\u6210\u679c\u51fa\u529b...");
        Put("\u53d6\u6d88\u8a08\u7b97", "Cancel", "\u8a08\u7b97\u4e2d\u6b62");
        Put("🔍 快速跳轉", "🔍 Jump", "🔍 検索移動");
        Put("❓ 說明", "❓ Help", "❓ ヘルプ");
        // The Japanese value may equal the Chinese key, and the lookup still counts as a
        // successful translation.
        Put("⚙ 設定", "⚙ Prefs", "⚙ 設定");
        Put("圖層 ▾", "Layers ▾", "レイヤ ▾");
        Put("⋯ 更多 ▾", "⋯ More ▾", "⋯ その他 ▾");
        Put("\u57f7\u884c\u8a08\u7b97", "Run (F5)", "\u8a08\u7b97\u5b9f\u884c");
        Put("\u8a08\u7b97\u4e2d…", "Running...", "\u8a08\u7b97\u4e2d...");
        Put("\u5f9e\u4e00\u4efd\u5c08\u6848\u958b\u59cb", "Start with a Project", "\u30d7\u30ed\u30b8\u30a7\u30af\u30c8\u3092\u958b\u59cb");
        Put("\u5c1a\u672a\u958b\u555f", "Not Opened", "\u672a\u9078\u629e");
        Put("開啟既有專案，或從總覽選擇範例。", "Open an existing .toml project or pick an example from the catalog.", "既存の .toml を開くか、サンプル集から選択してください。");
        Put("快速預覽", "Fast Preview", "高速プレビュー");
        Put("使用引導", "Getting Started", "ガイド");
        Put("輸出資料夾", "Output Folder", "出力フォルダ");
        Put("立即還原備份", "Restore Backup", "バックアップ復元");
        Put("忽略並清除", "Dismiss", "破棄");
        Put("需要處理", "Action Required", "要確認・修正");
        Put("查看／修正", "Inspect / Fix", "確認・修正");
        Put("計算結果已保留 · 輸出尚未完成", "Results Retained · Export Incomplete", "計算結果保持済 · 出力未完了");
        Put("重試輸出", "Retry Export", "再出力");
        Put("換個資料夾…", "Change Folder...", "別フォルダ選択...");
        Put("就緒", "Ready", "準備完了");
        // 側欄分組標題與分頁名稱
        Put("建模與設定流程", "MODEL SETUP", "モデル構築・設定");
        Put("成果與工作台", "RESULTS & TOOLS", "解析結果・作業台");
        Put("1 基地與地形", "1 Site & Terrain", "1 敷地・地形");
        Put("2 水文與雨量", "2 Hydrology", "2 水文・降雨");
        Put("3 排水／出流／滯洪", "3 Drainage", "3 排水・流出・調整池");
        Put("4 邊坡／擋土／大地", "4 Geotech", "4 斜面・擁壁・地盤");
        Put("5 方案與規範", "5 Scenarios", "5 ケース・設計基準");
        Put("總覽", "Overview", "概要");
        Put("歷線", "Hydrograph", "ハイドロ");
        Put("平面地圖", "Plan Map", "平面マップ");
        // Two keys map to the same English text here. Switching back to Chinese still restores
        // each label correctly, because each element's own original is kept.
        Put("GIS／淹水", "Plan Map", "平面マップ");
        Put("剖面圖", "2D Section", "2D 断面図");
        Put("邊坡剖面", "2D Section", "2D 断面図");
        Put("三維場景", "3D Scene", "3D シーン");
        Put("3D 動畫", "3D Scene", "3D シーン");
        Put("檢核", "Checks", "基準照査");
        Put("方案比較", "Scenarios", "ケース比較");
        Put("計算書預覽", "Report", "計算書");
        Put("計算書", "Report", "計算書");
        Put("專案檔 (TOML)", "TOML Source", "TOML 編集");
        Put("專案檔", "TOML", "TOML 編集");
        Put("輸出檔", "Deliverables", "成果品一覧");
        Put("工程速算工具箱", "Quick Toolbox", "技術計算ツール");
        Put("工程工具箱", "Toolbox", "ツール箱");
        Put("參數", "Params", "パラメータ");
        Put("副視圖：", "Secondary View:", "サブ画面：");
        Put("⇄ 左右互換", "⇄ Swap", "⇄ 左右入替");
        Put("❐ 拆出獨立視窗", "❐ Float Window", "❐ 別窓へ分離");
        Put("✕ 單欄", "✕ Single", "✕ 単画面");
        Put("這裡尚無計算結果", "No Calculation Results Yet", "計算結果がまだありません");
        Put("開啟專案並執行計算後，即可查看此頁資料。", "Open a project and press F5 to run calculations and view results here.", "プロジェクトを開き F5 で計算を実行すると結果が表示されます。");
        Put("回到總覽", "Back to Overview", "概要へ戻る");
        Put("副視圖尚無計算結果", "No Results in Secondary View", "サブ画面に計算結果がありません");
        Put("讓第一份計算更容易上手", "Get Started with Engineering Analysis", "初めての設計・照査をスムーズに");
        Put("先開啟專案，再調整參數；完成檢核後即可輸出交付。", "Open a project or template, adjust parameters on the right, verify code checks, and export deliverables.", "プロジェクトまたはテンプレートを開き、パラメータ調整・基準照査後に成果品を出力します。");
        Put("01  開啟專案", "01  Open or Create Project", "01  プロジェクトを開く");
        Put("使用既有 .toml 檔，或選擇下方範例熟悉流程。", "Open an existing .toml file, browse the visual example catalog, or try a demo card below.", "既存の .toml ファイルを開くか、サンプル集・体験カードから開始できます。");
        Put("瀏覽範例目錄…", "Browse Example Catalog...", "サンプルカタログを開く...");
        Put("一鍵體驗：載入範例、計算並切到結果頁", "One-Click Demos: Load, Run & Inspect Results", "ワンクリック体験：読込・計算・結果表示");
        Put("最近專案", "Recent Projects", "最近のプロジェクト");
        Put("02  調整與計算", "02  Model & Calculate", "02  パラメータ調整と計算");
        Put("右側搜尋參數，按 F5 重算；Ctrl+S 會一併儲存所有變更。快速預覽適合反覆調參。", "Follow the 5 modeling steps on the left or search parameters on the right; press F5 to run and Ctrl+S to save.", "左側のモデル構築ステップまたは右パネルで設定し、F5 で再計算、Ctrl+S で保存します。");
        Put("03  檢核與交付", "03  Verify & Deliver", "03  基準照査と納品出力");
        Put("先看總覽與檢核，再選「輸出檔案」。設定有變更時會先完整重算，輸出後可直接開啟檔案。", "Review Checks and Report Preview (with chapter tree & direct PDF export), then export full deliverables.", "照査結果と計算書プレビュー（章選択・PDF 出力対応）を確認し、成果品一式を出力します。");
        Put("收合引導", "Hide Guide", "ガイドを閉じる");
        Put("交付檔（輸出檔案後產生；點選看各檔用途）", "Deliverables Summary (Click to view exported files)", "納品成果品（クリックで一覧を表示）");
        Put("檢核摘要", "Verification Summary", "照査サマリー");
        Put("計算註記", "Calculation Notes", "計算注記");
        Put("流量歷線", "Hydrograph & HGL", "ハイドログラフ・動水勾配線");
        Put("重現期距", "Return Period", "再現期間");
        Put("多方案疊圖", "Overlay Scenarios", "複数ケース重ね合わせ");
        Put("▶ 播放", "▶ Play", "▶ 再生");
        Put("❚❚ 暫停", "❚❚ Pause", "❚❚ 一時停止");
        Put("📋 複製報告圖", "📋 Copy Figure", "📋 図をコピー");
        Put("GIS 地圖", "Plan Map & 2D Flood", "平面 GIS・2D 浸水マップ");
        Put("情境", "Case", "ケース");
        Put("顯示", "Display", "表示項目");
        Put("最大淹水深度", "Max Flood Depth", "最大浸水深");
        Put("逐時淹水深度", "Time-Step Depth", "時系列浸水深");
        Put("與開發前差值", "Post - Pre Diff", "開発前後差分");
        Put("最大流速", "Max Velocity", "最大流速");
        Put("工具", "Tool", "ツール");
        Put("瀏覽／選取", "Pan / Select", "閲覧・選択");
        Put("量距離", "Measure Distance", "距離計測");
        Put("量面積", "Measure Area", "面積計測");
        Put("地形剖面", "Terrain Profile", "地形縦横断");
        Put("繪製點", "Draw Point", "点を作成");
        Put("繪製線（管線、流路）", "Draw Polyline", "線（管路・流路）を作成");
        Put("繪製多邊形", "Draw Polygon", "ポリゴンを作成");
        Put("查鄰近參考資料", "Nearby Ref Data", "近傍基準データ検索");
        Put("編輯幾何", "Edit Geometry", "形状編集");
        Put("底圖", "Basemap", "背景地図");
        // A one-character key is harmless because this table matches whole strings only. It never
        // alters longer text that merely contains the character.
        Put("無", "None", "なし");
        Put("通用版電子地圖", "NLSC e-Map (TW)", "電子地図 (NLSC)");
        Put("正射影像", "NLSC Orthoimagery", "オルソ画像 (NLSC)");
        Put("自訂 XYZ 圖磚…", "Custom XYZ Tiles...", "カスタム XYZ タイル...");
        Put("全圖", "Fit View", "全体表示");
        Put("🩺 拓樸診斷", "🩺 Topology Check", "🩺 トポロジー診断");
        Put("前往", "Go to", "座標移動");
        Put("關閉", "Close", "閉じる");
        Put("寫入邊坡地表／河道斷面…", "Apply to Slope / Channel...", "斜面地表・河道断面へ反映...");
        Put("圖層 ▸", "Layers ▸", "レイヤ ▸");
        Put("地形陰影", "Hillshade", "陰影起伏");
        Put("等高線", "Contours", "等高線");
        Put("集水區", "Watershed", "集水域");
        Put("坡度分級", "Slope Class", "傾斜区分");
        Put("基地", "Site Boundary", "敷地境界");
        Put("淹水", "Flood Depth", "浸水域");
        Put("建物", "Buildings", "建物");
        Put("標註", "Labels", "ラベル");
        Put("排水網路", "Drainage Net", "排水管網");
        Put("斷面流量線", "Flux Lines", "流量断面線");
        Put("流速粒子（最大流速場示意）", "Flow Particles (Max Vel.)", "流向粒子（最大流速場）");
        Put("加入疊圖…", "Add Overlay...", "オーバーレイ追加...");
        Put("疊圖管理…", "Manage Overlays...", "オーバーレイ管理...");
        Put("清除疊圖", "Clear Overlays", "オーバーレイ消去");
        Put("集水區→參數…", "Watershed → Params...", "集水域→パラメータ...");
        Put("圓心安全係數圖", "Center FS Contour", "円弧中心 FS コンター");
        Put("復原視圖", "Reset View", "表示リセット");
        Put("編輯剖面", "Edit Section", "断面編集");
        Put("寫入邊坡…", "To Slope Model...", "斜面モデルへ反映...");
        // This is a separate entry from the key ending in a drop-down arrow further up. The arrow
        // belongs to that key rather than being outer whitespace, so each form needs its own
        // entry.
        Put("圖層", "Layers", "表示");
        Put("地層紋理", "Soil Hatch", "地層ハッチ");
        Put("切片分割", "Slices", "スライス分割");
        Put("應力分布", "Stress Dist.", "応力分布");
        Put("尺寸標註", "Dimensions", "寸法線");
        Put("水位線", "Water Table", "地下水位線");
        Put("速度", "Speed", "再生速度");
        Put("垂直誇張", "Vert. Exag.", "鉛直誇張");
        Put("重設視角", "Reset Camera", "視点リセット");
        Put("剖切", "Clip Plane", "断面クリップ");
        Put("沿 x 切（東西向）", "Clip along X (E-W)", "X 軸クリップ（東西）");
        Put("沿 y 切（南北向）", "Clip along Y (N-S)", "Y 軸クリップ（南北）");
        Put("反向", "Flip", "反転");
        Put("法規與設計檢核", "Code & Design Verification", "基準・設計照査一覧");
        Put("只顯示不符合", "NG Only", "NG（不適合）のみ");
        Put("搜尋檢核項目、類別或數值", "Search check item, category or value...", "照査項目・分類・数値を検索...");
        Put("清除搜尋", "Clear", "クリア");
        Put("定位", "Locate", "位置");
        Put("判定", "Status", "判定");
        Put("類別", "Category", "分類");
        Put("項目", "Verification Item", "照査項目");
        Put("計算值／規定", "Computed / Criterion", "計算値／基準値");
        Put("專案檔 [[scenarios]] 以參數覆寫產生替代方案（二維淹水不重算）。", "Compare alternative [[scenarios]] via parameter overrides.", "[[scenarios]] パラメータ上書きによる代替ケース比較です。");
        Put("敏感度掃描", "Sensitivity Sweep", "感度分析スイープ");
        Put("指標", "Metric", "評価指標");
        Put("計算書預覽與送審輸出", "Engineering Report & PDF Print", "設計計算書プレビュー・PDF 出力");
        Put("🖨 直接列印…", "🖨 Print...", "🖨 印刷...");
        Put("📄 匯出 PDF…", "📄 Export PDF...", "📄 PDF 出力...");
        Put("附專業技師簽證欄", "Include PE Signature Block", "技術士署名欄を付記");
        Put("章節核取樹", "Chapter Selection Tree", "章節選択ツリー");
        Put("章節導覽", "Chapters", "章目次");
        Put("全選", "Select All", "全選択");
        Put("僅選檢核摘要", "Summary Only", "照査概要のみ");
        Put("寫回 [report]", "Sync [report]", "[report] へ反映");
        Put("專案檔（TOML）", "Project File (TOML)", "プロジェクト定義（TOML）");
        Put("🔍 搜尋 (Ctrl+F)", "🔍 Find (Ctrl+F)", "🔍 検索 (Ctrl+F)");
        Put("預覽合併參數", "Merge Overrides", "変更をテキストへ反映");
        Put("F5 重算 · Ctrl+S 合併儲存 · 點擊左側行號可選取整列", "F5 Run · Ctrl+S Save · Click line numbers to select full line", "F5 再計算 · Ctrl+S 保存 · 行番号クリックで行選択");
        Put("搜尋：", "Find:", "検索：");
        Put("▲ 上一個", "▲ Prev", "▲ 前へ");
        Put("▼ 下一個", "▼ Next", "▼ 次へ");
        Put("計算後即可準備交付", "Run Calculation to Prepare Deliverables", "計算実行後に成果品を出力できます");
        Put("完整結果可直接輸出", "Full Results Ready for Export", "全計算結果を即時出力可能");
        Put("輸出前將完整重算", "Full Recalculation Required Before Export", "出力前に完全再計算を実行します");
        Put("輸出尚未完成", "Export Not Completed", "出力未完了");
        Put("開啟輸出資料夾", "Open Output Folder", "出力フォルダを開く");
        Put("開啟選取檔案", "Open Selected File", "選択ファイルを開く");
        Put("檔案類型", "Category", "ファイル種別");
        Put("全部檔案", "All Files", "すべて");
        Put("計算書與表格", "Reports & Tables", "計算書・集計表");
        Put("GIS 圖資", "GIS Layers", "GIS データ");
        Put("CAD 與 3D", "CAD & 3D Models", "CAD・3D モデル");
        Put("SWMM 模型", "SWMM 5 Model", "SWMM モデル");
        Put("搜尋檔名或用途", "Search filename or purpose...", "ファイル名・用途を検索...");
        Put("類型", "Type", "種類");
        Put("檔名", "File Name", "ファイル名");
        Put("用途", "Purpose / Description", "用途・説明");
        Put("沒有符合的檔案，請調整類型或搜尋文字。", "No matching files found.", "一致するファイルがありません。");
        Put("找不到符合的工程工具，請換個關鍵字。", "No matching engineering tools found.", "一致する計算ツールが見つかりません。");
        Put("▸ 水理", "▸ Hydraulics", "▸ 水理計算");
        Put("▸ 水保", "▸ Soil & Water", "▸ 砂防・治山");
        Put("▸ 結構", "▸ Structures", "▸ 構造・配筋");
        Put("▸ 大地", "▸ Geotechnical", "▸ 地盤・基礎");
        Put("▸ 通用", "▸ General & Civil", "▸ 道路・共通");
        // These are the same words as the entries above without the leading arrow. Both forms are
        // needed because the lookup is whole-string.
        Put("水理", "Hydraulics", "水理");
        Put("水保", "Soil & Water", "砂防・治山");
        Put("結構", "Structures", "構造");
        Put("大地", "Geotechnical", "地盤");
        Put("通用", "General", "共通");
        Put("已知水深求流量（Manning）", "Discharge from Depth (Manning)", "水深から流量を算定（マニング式）");
        Put("已知流量求正常水深與臨界水深", "Normal & Critical Depth from Q", "流量から等流水深・限界水深を算定");
        Put("已知流量反算溝寬或管徑", "Channel Width or Pipe Size from Q", "流量から水路幅・管径を逆算");
        Put("孔口或堰反算（容許放流量）", "Orifice / Weir Sizing (Allowable Q)", "オリフィス・越流堰の寸法逆算");
        Put("道路側溝進水口截流率（HEC-22）", "Curb / Grate Inlet Interception (HEC-22)", "道路側溝集水ます截流率（HEC-22）");
        Put("涵洞進口／出口控制（HDS-5、HY-8）", "Culvert Inlet / Outlet Control (HDS-5, HY-8)", "カルバート入口・出口支配水理（HDS-5）");
        Put("跨河橋梁壅水與橋基沖刷", "Bridge Backwater & Scour (HEC-18)", "橋梁せき上げ水位・洗掘深照査");
        Put("下水道縱斷面與管線碰撞淨距檢核", "Storm Sewer Profile & Utility Clearance", "下水道縦断・埋設管離隔照査");
        Put("跌水工（A 型護坦／B、D、E 型靜水池）", "Drop Structure & Stilling Basin", "落差工・静水池水理設計");
        Put("陡坡排水溝跌水配置", "Steep Channel Drop Layout", "急勾配排水路の落差工配置");
        Put("防砂壩溢洪口與前庭保護", "Check Dam Spillway & Apron", "砂防堰堤の水通し・前庭保護工");
        Put("透過型砂防壩開口與壩柱檢核", "Open-Type Sabo Dam Slit & Post Check", "透過型砂防堰堤の開口幅・鋼管柱照査");
        Put("排水出口護床拋石", "Outlet Riprap Scour Protection", "排水吐口部の捨石護床工");
        Put("落差構造物下游沖刷（多式並列）", "Drop Downstream Scour (Multi-Formula)", "落差工下流の洗掘深算定（複数式比較）");
        Put("水保滯洪量（合理化公式＋三角形歷線）", "Detention Volume (Rational + Triangular)", "調整池必要容量（合理式＋三角形ハイドロ）");
        Put("建築基地保水 × 83-13 最小滯洪量", "Site Water Retention & Min. Detention", "建築敷地保水指標・最小貯留量");
        // The phrase table has this key too, with a shorter English value. TranslateText checks
        // this map first, so a string that is exactly this text gets the longer wording here. Text
        // that only contains it gets the phrase table's wording instead.
        Put("全基地土石方平衡", "Site-Wide Earthwork Balance", "敷地全体土量配分・バランス");
        Put("擋土牆穩定與 RC 配筋", "Retaining Wall Stability & RC Rebar", "擁壁の安定計算・RC 配筋");
        Put("扶壁式擋土牆配筋（條帶法）", "Counterfort Retaining Wall RC Design", "控え壁式擁壁の配筋設計（帯板法）");
        Put("箱涵結構配筋（閉合剛架）", "Box Culvert Frame & RC Rebar", "ボックスカルバート剛結枠配筋");
        Put("盛水構造物配筋（滯洪池、U 形溝）", "Liquid-Retaining Tank / U-Flume RC", "水密構造物（貯留槽・U型水路）配筋");
        Put("群樁樁帽剪力與配筋", "Pile Cap Shear & Flexural Design", "パイルキャップのせん断・配筋照査");
        Put("圓形基樁斷面 P–M 交互作用", "Circular Pile Section P–M Interaction", "円形杭断面の P–M 相関照査");
        Put("彈塑性連續壁逐階開挖（基床反力法）", "Elasto-Plastic Diaphragm Wall Excavation", "弾塑性連続地中壁の段階掘削解析");
        Put("施工假設工程（模板支撐／內撐開挖／施工架）", "Temporary Works (Falsework / Braced Cut / Scaffold)", "仮設構造物（型枠支保工・山留め支保工・足場）");
        Put("淺基礎承載力（Meyerhof）", "Shallow Foundation Bearing (Meyerhof)", "直接基礎の支持力（Meyerhof 式）");
        Put("均質邊坡圓弧滑動（Bishop 簡化法）", "Circular Slope Stability (Simplified Bishop)", "円弧すべり安定計算（簡易ビショップ法）");
        Put("暴雨入滲 FS(t) 歷線（淺層無限邊坡）", "Rainfall Infiltration Infinite Slope FS(t)", "降雨浸透による表層すべり FS(t)");
        Put("土壤液化 FL（單一試驗）", "Soil Liquefaction FL (Single SPT)", "液状化抵抗率 FL 判定（単一深度）");
        Put("基樁側向（張氏法）", "Laterally Loaded Pile (Chang's Method)", "杭の水平抵抗（Chang の弾性支承法）");
        Put("道路平縱面視距與豎曲線檢核", "Road Alignment, Sight Distance & Vertical Curve", "道路平面・縦断線形および視距照査");
        Put("AASHTO 1993 鋪面結構數 SN 檢核", "AASHTO 1993 Flexible Pavement SN", "AASHTO 1993 舗装構造指数 SN 照査");
        Put("工程碳排速算（建材、運輸、施工）", "Embodied & Construction Carbon LCA", "建設カーボンフットプリント（LCA）算定");
        Put("工程單位換算", "Engineering Unit Converter", "工学単位換算");
        Put("即時重算", "Live Run", "自動再計算");
        Put("套用並重算", "Apply & Run", "適用・再計算");
        Put("搜尋名稱、群組或路徑", "Search label, group or path...", "名称・グループ・パスを検索...");
        Put("已設定", "Configured", "設定済");
        Put("已變更", "Modified", "変更あり");
        Put("進階選填", "Advanced", "詳細設定");
        Put("顯示全部", "Show All", "すべて表示");
        Put("尚無覆寫", "No parameter overrides", "上書き変更なし");
        Put("刪除", "Delete", "削除");
        Put("複製", "Duplicate", "複製");
        Put("⭐ 範本", "⭐ Preset", "⭐ テンプレ");
        Put("改名", "Rename", "名前変更");
        Put("📊 總表批次", "📊 Bulk Table", "📊 一覧一括編集");
        Put("＋ 列", "+ Row", "＋ 行追加");
        Put("插入", "Insert", "挿入");
        Put("－ 刪除", "- Remove", "－ 行削除");
        Put("📋 貼上 Excel", "📋 Paste Excel", "📋 Excel 貼付");
        Put("📤 複製", "📤 Copy TSV", "📤 コピー");
        Put("值", "Value", "値");
        // MainWindow.xaml 其餘文字（已存在的鍵不覆寫）
        MainWindowXamlText.AddExactEntries(PutIfAbsent);
        // Entries from MainWindowXamlText arrive through PutIfAbsent after every Put above, so for
        // a shared key the hand-written value here is the one kept.
        return d;
    }

    // ---- 執行期合成字串「逐片」翻譯（長片語優先）----
    private static readonly (string Zh, string En, string Ja)[] PhraseTable = BuildSortedPhraseTable();

    /// <summary>
    /// Rows are sorted by Chinese length, longest first, and OrderByDescending is stable, so rows
    /// of equal length keep their listed order. This ordering stops a long compound from being
    /// split by a shorter key it contains. For 重力式擋土牆 the six-character row yields Gravity
    /// Retaining Wall. If the three-character 擋土牆 row ran first, it would leave 重力式Retaining Wall,
    /// and no row would then match the remainder.
    /// </summary>
    private static (string Zh, string En, string Ja)[] BuildSortedPhraseTable() =>
        new (string Zh, string En, string Ja)[]
        {
            ("液化、基樁與深開挖（臺北盆地示範）", "Liquefaction, Pile & Deep Excavation (Taipei Basin)", "液状化・杭基礎・山留め掘削（台北盆地デモ）"),
            ("水利與水土保持 · 設計、檢核、交付", "Hydraulic, SWC & Geotech · Design, Check & Deliver", "河川・砂防・地盤 · 設計・照査・納品"),
            ("水土保持＋邊坡擋土牆", "SWC + Slope & Retaining Wall", "砂防・斜面安定・擁壁"),
            ("二維淹水＋下水道管網", "2D Flood + Storm Sewer", "2D 浸水解析・下水管網"),
            ("開啟專案後，即可在這裡搜尋與調整參數。", "Open a project to search and edit parameters here.", "プロジェクトを開くとパラメータを検索・編集できます。"),
            ("找不到符合的參數。請換個關鍵字，或清除篩選。", "No matching parameters found. Try another keyword or clear filters.", "一致するパラメータがありません。条件を変更してください。"),
            ("搜尋名稱、群組或路徑", "Search label, group or path...", "名称・グループ・パスを検索..."),
            ("搜尋 21 項工程工具…", "Search engineering tools...", "技術計算ツールを検索..."),
            ("搜尋工程工具…", "Search engineering tools...", "技術計算ツールを検索..."),
            ("曼寧粗糙係數", "Manning's Roughness n", "マニング粗度係数 n"),
            ("基底摩擦係數", "Base Friction Coeff. μ", "底面摩擦係数 μ"),
            ("混凝土抗壓強度", "Concrete Strength f'c", "コンクリート圧縮強度 f'c"),
            ("鋼筋降伏強度", "Rebar Yield Strength fy", "鉄筋降伏強度 fy"),
            ("飽和單位重", "Saturated Unit Weight γsat", "飽和単位体積重量 γsat"),
            ("有效內摩擦角", "Effective Friction Angle φ'", "有効内部摩擦角 φ'"),
            ("內摩擦角", "Friction Angle φ", "内部摩擦角 φ"),
            ("有效凝聚力", "Effective Cohesion c'", "有効粘着力 c'"),
            ("凝聚力", "Cohesion c", "粘着力 c"),
            ("單位重", "Unit Weight γ", "単位体積重量 γ"),
            ("全基地土石方平衡", "Site Earthwork Balance", "敷地全体土量配分"),
            ("土石方平衡", "Earthwork Balance", "土量配分・バランス"),
            ("建築基地保水", "Building Site Water Retention", "建築敷地保水指標"),
            ("基地保水", "Site Water Retention", "敷地保水"),
            ("規範體系", "Design Code Jurisdiction", "適用設計基準体系"),
            ("法規安全係數覆寫", "Safety Factor Overrides", "安全率基準値の上書き"),
            ("計算書範本", "Report Template & Options", "計算書テンプレート設定"),
            ("方案比較", "Scenario Comparison", "ケース比較"),
            ("敏感度掃描", "Sensitivity Sweep", "感度分析"),
            ("出流管制", "Outflow Control", "流出抑制"),
            ("水土保持", "Soil & Water Cons.", "砂防・治山"),
            ("大地工程", "Geotechnical", "地盤工学"),
            ("二維淹水", "2D Flood", "2D 浸水解析"),
            ("排水網路", "Drainage Network", "排水管網"),
            ("滯洪沉砂池", "Detention & Sediment Pond", "調整池・沈砂池"),
            ("滯洪池", "Detention Pond", "調整池"),
            ("沉砂池", "Sediment Basin", "沈砂池"),
            ("防砂壩", "Check Dam", "砂防堰堤"),
            ("加勁擋土牆", "MSE Retaining Wall", "補強土壁"),
            ("懸臂式擋土牆", "Cantilever Retaining Wall", "片持ちばり式擁壁"),
            ("重力式擋土牆", "Gravity Retaining Wall", "重力式擁壁"),
            ("擋土牆", "Retaining Wall", "擁壁"),
            ("蛇籠擋土", "Gabion Wall", "かごマット・フトンかご擁壁"),
            ("蛇籠", "Gabion", "フトンかご"),
            ("邊坡穩定", "Slope Stability", "斜面安定"),
            ("邊坡剖面", "2D Slope Section", "2D 斜面断面"),
            ("邊坡", "Slope", "斜面"),
            ("排水溝", "Drainage Ditch", "排水溝"),
            ("跌水工", "Drop Structure", "落差工"),
            ("急流槽", "Steep Chute", "急流工"),
            ("靜水池", "Stilling Basin", "減勢工・静水池"),
            ("集水區", "Catchment", "集水域"),
            ("孔口", "Orifice", "オリフィス"),
            ("溢流堰", "Spillway Weir", "余水吐・越流堰"),
            ("抽水機", "Pump", "ポンプ"),
            ("人孔", "Manhole / Node", "マンホール・節点"),
            ("管渠", "Conduit / Pipe", "管渠"),
            ("涵管", "Culvert", "カルバート"),
            ("箱涵", "Box Culvert", "ボックスカルバート"),
            ("側溝", "Gutter / Ditch", "側溝"),
            ("建物", "Building", "建物"),
            ("群樁", "Pile Group", "群杭"),
            ("基樁", "Pile Foundation", "杭基礎"),
            ("深開挖", "Deep Excavation", "山留め掘削"),
            ("土壤液化", "Soil Liquefaction", "液状化判定"),
            ("液化", "Liquefaction", "液状化"),
            ("鑽孔", "Borehole", "ボーリング孔"),
            ("地層剖面", "Soil Profile", "地層断面"),
            ("專案資訊", "Project Info", "プロジェクト情報"),
            ("地形與整地", "Terrain & Grading", "地形・造成"),
            ("坡度分析", "Slope Class Analysis", "傾斜区分解析"),
            ("地形", "Terrain", "地形"),
            ("水理速算", "Hydraulics", "水理計算"),
            ("水文與滯洪", "Hydrology & Detention", "水文・調整池"),
            ("結構與擋土", "Structures & Walls", "構造・擁壁"),
            ("大地與基礎", "Geotech & Foundation", "地盤・基礎"),
            ("單位與輔助", "Units & Utilities", "単位換算・補助"),
            ("重現期距", "Return Period", "再現期間"),
            ("集流時間", "Time of Concentration", "流達時間"),
            ("降雨強度", "Rainfall Intensity", "降雨強度"),
            ("逕流係數", "Runoff Coeff. C", "流出係数 C"),
            ("安全係數", "Factor of Safety FS", "安全率 FS"),
            ("建立為專案元件", "Create Project Element", "プロジェクト要素として追加"),
            ("複製計算式", "Copy Calculation", "計算過程をコピー"),
            ("重設預設值", "Reset Defaults", "初期値に戻す"),
            ("計算結果", "Calculation Results", "計算結果"),
            ("輸入參數", "Input Parameters", "入力パラメータ"),
            ("檢核通過", "Verified OK", "照査適合 (OK)"),
            ("檢核不符", "Check Failed (NG)", "照査不適合 (NG)"),
            ("面積", "Area", "面積"),
            ("斷面 · 高", "Section · Wall Height", "断面 · 壁高"),
            ("斷面 · 寬", "Section · Width", "断面 · 幅"),
            ("牆身底寬", "Stem Bottom Width", "たて壁底幅"),
            ("牆頂寬", "Stem Top Width", "天端幅"),
            ("牆高", "Wall Height", "壁高"),
            ("壩高", "Dam Height", "堤高"),
            ("斷面", "Section", "断面"),
            ("曼寧 n", "Manning n", "マニング n"),
            ("直徑", "Diameter", "直径"),
            ("頂寬", "Top Width", "天端幅"),
            ("底寬", "Bottom Width", "底幅"),
            ("趾版長", "Toe Length", "つま先版長"),
            ("踵版長", "Heel Length", "かかと版長"),
            ("底版厚", "Base Thickness", "底版厚"),
            ("止滑榫深", "Shear Key Depth", "突起深さ"),
            ("止滑榫寬", "Shear Key Width", "突起幅"),
            ("出水高", "Freeboard", "余裕高"),
            ("水深", "Water Depth", "水深"),
            ("流速", "Velocity", "流速"),
            ("流量", "Discharge Q", "流量 Q"),
            ("池頂高程", "Crest Elevation", "天端標高"),
            ("池底高程", "Invert Elevation", "底面標高"),
            ("管底高程", "Invert Elevation", "管底標高"),
            ("蓋頂高程", "Rim Elevation", "地盤・蓋標高"),
            ("上游管底", "Upstream Invert", "上流管底高"),
            ("下游管底", "Downstream Invert", "下流管底高"),
            ("管徑", "Diameter", "管径"),
            ("寬度", "Width", "幅"),
            ("高度", "Height", "高さ"),
            ("深度", "Depth", "深さ"),
            ("長度", "Length", "長さ"),
            ("坡度", "Slope", "勾配"),
            ("高程", "Elevation", "標高"),
            ("位置", "Location", "位置"),
            ("名稱", "Name", "名称"),
            ("代號", "ID", "ID"),
        }.OrderByDescending(x => x.Zh.Length).ToArray();

    // ---- 公開翻譯介面 ----

    /// <summary>精確對照：去除前後空白後「完全相同」才翻譯（保留原空白），其他一律原樣。</summary>
    public static string TranslateUiString(string zhText)
        => TryTranslateExact(zhText, out string translated) ? translated : zhText;

    /// <summary>精確對照帶回傳來源：成功替換才回 true。</summary>
    public static bool TryTranslateExact(string zhText, out string translated)
    {
        // Assigned first so that every false return still hands back usable text: the input
        // itself, or an empty string for null.
        translated = zhText ?? "";
        // zh-TW is the source language, so nothing is looked up and the caller keeps the input.
        if (IsZh || string.IsNullOrEmpty(zhText)) return false;
        // Trims by hand rather than with Trim, so the exact leading and trailing whitespace can be
        // put back around the translation.
        int s = 0, e = zhText.Length;
        while (s < e && char.IsWhiteSpace(zhText[s])) s++;
        while (e > s && char.IsWhiteSpace(zhText[e - 1])) e--;
        // Input that is all whitespace has an empty core and is left as it is.
        if (s == e) return false;
        // Substring is skipped in the common untrimmed case. Example: for "  就緒 ", s = 2 and e =
        // 4, so the core is 就緒. In English the map gives Ready, and the result is "  Ready " with
        // both original margins restored.
        bool trimmed = s != 0 || e != zhText.Length;
        string core = trimmed ? zhText.Substring(s, e - s) : zhText;
        if (!ExactUiMap.TryGetValue(core, out var pair)) return false;
        string t = IsEn ? pair.En : pair.Ja;
        translated = trimmed ? zhText.Substring(0, s) + t + zhText.Substring(e) : t;
        return true;
    }

    /// <summary>把群組字串（以 › 分隔）逐段翻譯後接回。</summary>
    public static string TranslateGroup(string zhGroup)
    {
        // zh-TW and empty input come back unchanged, so separator spacing is normalised only when
        // translating.
        if (IsZh || string.IsNullOrEmpty(zhGroup)) return zhGroup;
        // Each segment is trimmed and translated on its own, then the segments are rejoined with
        // one space on each side of the separator. Example in English: 水文與滯洪›滯洪池 becomes Hydrology
        // & Detention › Detention Pond. An empty segment, such as one produced by a trailing
        // separator, stays empty.
        var parts = zhGroup.Split('›');
        for (int i = 0; i < parts.Length; i++) parts[i] = TranslateText(parts[i].Trim());
        return string.Join(" › ", parts);
    }

    /// <summary>
    /// Parameter labels are often composed at run time, so unlike TranslateUiString this path also
    /// applies the phrase table.
    /// </summary>
    public static string TranslateLabel(string zhLabel)
    {
        if (IsZh || string.IsNullOrEmpty(zhLabel)) return zhLabel;
        return TranslateText(zhLabel);
    }

    /// <summary>
    /// Works in two stages. First comes a whole-string lookup on the trimmed text; unlike
    /// TryTranslateExact, a hit returns the bare translation and drops any outer whitespace.
    /// Otherwise every phrase row is applied once, in order, to the text as already rewritten by
    /// earlier rows, and Replace changes every occurrence. Example in English: 有效內摩擦角 hits its
    /// six-character row and becomes Effective Friction Angle φ', so the shorter 內摩擦角 row later
    /// finds nothing. Text that no row matches comes back unchanged.
    /// </summary>
    private static string TranslateText(string text)
    {
        if (IsZh || string.IsNullOrEmpty(text)) return text;
        if (ExactUiMap.TryGetValue(text.Trim(), out var pair)) return IsEn ? pair.En : pair.Ja;
        // 合成片語逐項替換（長片語優先）
        string result = text;
        foreach (var (zh, en, ja) in PhraseTable)
        {
            // Ordinal comparison matches the Chinese characters code unit for code unit, with no
            // culture-specific folding.
            if (result.Contains(zh, StringComparison.Ordinal)) result = result.Replace(zh, IsEn ? en : ja, StringComparison.Ordinal);
        }
        return result;
    }

    /// <summary>
    /// 走訪整棵視覺樹（含尚未掛入視覺樹的 Content／Header／Items 元素）逐一翻譯。
    /// 名列 <see cref="DynamicSubtreeNames"/> 的子樹只處理提示文字與欄名；
    /// 名列 <see cref="DynamicTextNames"/> 的元素不改自身文字。
    /// </summary>
    public static void LocalizeVisualTree(DependencyObject root)
    {
        // The walk is breadth-first. The seen set uses reference equality, so an element reachable
        // by more than one route is localised only once; one example is an element met first as a
        // Content object and later as a visual child. Reference equality also means no Equals
        // override can merge distinct elements.
        if (root == null) return;
        var queue = new Queue<DependencyObject>();
        var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        void Enqueue(DependencyObject d)
        {
            if (seen.Add(d)) queue.Enqueue(d);
        }
        Enqueue(root);
        while (queue.Count > 0)
        {
            var d = queue.Dequeue();
            string name = (d as FrameworkElement)?.Name ?? "";
            // A name on the dynamic-subtree list stops the walk at that element. It gets only its
            // tooltip, its automation name and, for a DataGrid with declared columns, its column
            // headers. The continue means none of its descendants are enqueued.
            if (name.Length > 0 && DynamicSubtreeNames.Contains(name))
            {
                if (d is FrameworkElement fe) LocalizeTipAndAutomationName(fe);
                if (d is DataGrid dg && !dg.AutoGenerateColumns) LocalizeColumns(dg);
                continue;
            }
            // An element on this list keeps its own text, but its tooltip, its context menu and
            // its descendants are still processed.
            bool ownTextIsDynamic = name.Length > 0 && DynamicTextNames.Contains(name);
            LocalizeElement(d, ownTextIsDynamic);
            // Content, Header and inline Items objects with no visual parent are not yet in the
            // visual tree, so the child walk below would miss them; they are enqueued here
            // instead. Once such an object has a visual parent, the child walk reaches it.
            if (d is ContentControl cc && cc.Content is DependencyObject content &&
                content is Visual && VisualTreeHelper.GetParent(content) == null)
                Enqueue(content);
            if (d is HeaderedContentControl hcc && hcc.Header is DependencyObject header &&
                header is Visual && VisualTreeHelper.GetParent(header) == null)
                Enqueue(header);
            // Items are inspected only when declared inline, because with ItemsSource set they are
            // data objects. ComboBox items are left to LocalizeElement, which rewrites
            // ComboBoxItem content directly.
            if (d is ItemsControl ic && ic.ItemsSource == null && d is not ComboBox)
            {
                foreach (object item in ic.Items)
                    if (item is Visual v && VisualTreeHelper.GetParent(v) == null) Enqueue(v);
            }
            // VisualTreeHelper accepts only Visual or Visual3D. Other DependencyObjects, such as
            // content elements, are localised but not expanded.
            if (d is Visual || d is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < count; i++) Enqueue(VisualTreeHelper.GetChild(d, i));
            }
        }
    }

    /// <summary>
    /// 單一節點翻譯：提示文字、自動化名稱與右鍵選單一律處理；
    /// ownTextIsDynamic 時跳過自身文字（Text／Content／Header）。
    /// </summary>
    private static void LocalizeElement(DependencyObject d, bool ownTextIsDynamic)
    {
        // Tooltip, automation name and context menu are handled before the dynamic-text check, so
        // they are translated even on elements whose own text is set by code. A context menu is
        // not a visual child of its owner, which is why it is walked here rather than by the tree
        // traversal.
        if (d is FrameworkElement fe)
        {
            LocalizeTipAndAutomationName(fe);
            if (fe.ContextMenu is ContextMenu menu) LocalizeMenuItems(menu.Items, 0);
        }
        if (ownTextIsDynamic) return;

        if (d is TextBlock tb)
        {
            LocalizeTextBlock(tb);
        }
        else if (d is ComboBox combo)
        {
            // Items of a bound ComboBox are data, so only inline ComboBoxItem entries are
            // considered. ToList takes a snapshot before any Content is rewritten.
            if (combo.ItemsSource == null)
            {
                foreach (var item in combo.Items.OfType<ComboBoxItem>().ToList())
                {
                    LocalizeTipAndAutomationName(item);
                    // Only plain string content that is neither bound nor an expression is
                    // rewritten. A null result from ResolveText means the value is left alone.
                    if (item.Content is string itemText && !IsComputed(item, ContentControl.ContentProperty))
                    {
                        string translated = ResolveText(item, itemText, OriginalZhTextProperty, LastSetTextProperty);
                        if (translated != null) item.Content = translated;
                    }
                }
            }
        }
        else if (d is DataGrid dg)
        {
            LocalizeColumns(dg);
        }

        // HeaderedContentControl and HeaderedItemsControl derive from different bases, so at most
        // one header branch applies. A control such as a tab or group box is also a
        // ContentControl, so it reaches the Content step below as well.
        if (d is HeaderedContentControl hcc)
        {
            // Bound headers are skipped, and so are headers of generated containers, which come
            // from item data.
            if (hcc.Header is string headerText && !IsComputed(hcc, HeaderedContentControl.HeaderProperty) &&
                !IsGeneratedContainer(hcc))
            {
                string translated = ResolveText(hcc, headerText, OriginalZhHeaderProperty, LastSetHeaderProperty);
                if (translated != null) hcc.Header = translated;
            }
        }
        else if (d is HeaderedItemsControl hic)
        {
            // This branch covers controls such as MenuItem and TreeViewItem. It shares the header
            // tracking pair with the branch above, which is safe because an element can be only
            // one of the two types.
            if (hic.Header is string headerText && !IsComputed(hic, HeaderedItemsControl.HeaderProperty) &&
                !IsGeneratedContainer(hic))
            {
                string translated = ResolveText(hic, headerText, OriginalZhHeaderProperty, LastSetHeaderProperty);
                if (translated != null) hic.Header = translated;
            }
        }

        // Content is rewritten only on eligible controls and only when it is a plain string. A
        // button whose content is a TextBlock is handled later, when the walk reaches that
        // TextBlock.
        if (d is ContentControl cc && cc.Content is string contentText && IsContentEligible(cc) &&
            !IsComputed(cc, ContentControl.ContentProperty))
        {
            string translated = ResolveText(cc, contentText, OriginalZhTextProperty, LastSetTextProperty);
            if (translated != null) cc.Content = translated;
        }
    }

    /// <summary>視窗、清單／表格容器、ToolTip 與產生的項目容器不改 Content。</summary>
    private static bool IsContentEligible(ContentControl cc) =>
        cc is not Window && cc is not ListBoxItem && cc is not ComboBoxItem && cc is not GroupItem &&
        cc is not DataGridColumnHeader && cc is not DataGridCell && cc is not DataGridRowHeader &&
        cc is not ToolTip && !IsGeneratedContainer(cc);

    /// <summary>是否為 ItemsControl 依資料項目產生的容器（其內容屬於資料，不翻譯）。</summary>
    private static bool IsGeneratedContainer(DependencyObject d)
    {
        // Returns null unless d is an item container of some ItemsControl.
        var owner = ItemsControl.ItemsControlFromItemContainer(d);
        if (owner == null) return false;
        object item = owner.ItemContainerGenerator.ItemFromContainer(d);
        // ItemFromContainer returns the data item for the container. When that item is the
        // container itself, the element was declared directly in Items and counts as authored UI.
        // UnsetValue means the generator does not know d.
        return item != DependencyProperty.UnsetValue && item != d;
    }

    /// <summary>屬性值來自繫結或運算式時不翻譯。</summary>
    private static bool IsComputed(DependencyObject d, DependencyProperty dp) =>
        BindingOperations.IsDataBound(d, dp) || DependencyPropertyHelper.GetValueSource(d, dp).IsExpression;

    /// <summary>翻譯 ToolTip 與自動化名稱（僅限直接設定的字串）。</summary>
    private static void LocalizeTipAndAutomationName(FrameworkElement fe)
    {
        // Only a non-empty, unbound string tooltip is translated. Tooltips that are objects rather
        // than strings are not handled here.
        if (fe.ToolTip is string tipText && tipText.Length > 0 &&
            !IsComputed(fe, FrameworkElement.ToolTipProperty))
        {
            string tipTranslated = ResolveText(fe, tipText, OriginalZhTipProperty, LastSetTipProperty);
            if (tipTranslated != null) fe.ToolTip = tipTranslated;
        }
        // The automation name has its own tracking pair, so it is translated independently of any
        // visible text it repeats.
        string automationName = fe.GetValue(System.Windows.Automation.AutomationProperties.NameProperty) as string;
        if (automationName != null && automationName.Length > 0 &&
            !IsComputed(fe, System.Windows.Automation.AutomationProperties.NameProperty))
        {
            string nameTranslated = ResolveText(fe, automationName,
                OriginalZhAutomationNameProperty, LastSetAutomationNameProperty);
            if (nameTranslated != null) System.Windows.Automation.AutomationProperties.SetName(fe, nameTranslated);
        }
    }

    private static void LocalizeTextBlock(TextBlock tb)
    {
        // AccessText 內部的 TextBlock 不處理
        if (IsComputed(tb, TextBlock.TextProperty)) return;
        if (VisualTreeHelper.GetParent(tb) is AccessText) return;
        var inlines = tb.Inlines;
        // Plain text is handled through the Text property, with tracking stored on the TextBlock
        // itself. Plain means either no inlines or a single unbound Run, and setting Text replaces
        // the inline collection with one run. Anything richer, such as mixed Bold and Run pieces,
        // is translated piece by piece.
        if (inlines.Count == 0 || (inlines.Count == 1 && inlines.FirstInline is Run r && !IsComputed(r, Run.TextProperty)))
        {
            // 單一純文字 Run：直接改 Text 屬性
            string translated = ResolveText(tb, tb.Text, OriginalZhTextProperty, LastSetTextProperty);
            if (translated != null) tb.Text = translated;
            return;
        }
        // ResolveText uses only the exact table, so each run must match an entry on its own. A
        // sentence split across several runs is translated only where a single piece matches.
        LocalizeInlines(inlines);
    }

    private static void LocalizeInlines(InlineCollection inlines)
    {
        // ToList takes a snapshot of the collection. Span and its subtypes, which include Bold,
        // Italic and Hyperlink, are walked recursively. Any other inline kind only has its tooltip
        // translated.
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run run)
            {
                if (!IsComputed(run, Run.TextProperty))
                {
                    string translated = ResolveText(run, run.Text, OriginalZhTextProperty, LastSetTextProperty);
                    if (translated != null) run.Text = translated;
                }
            }
            else if (inline is Span span) LocalizeInlines(span.Inlines);
            // Inlines are content elements rather than FrameworkElements, so their tooltip is read
            // through FrameworkContentElement's property and tracked with the same tip pair.
            if (inline.ToolTip is string tipText && tipText.Length > 0 &&
                !IsComputed(inline, FrameworkContentElement.ToolTipProperty))
            {
                string translated = ResolveText(inline, tipText, OriginalZhTipProperty, LastSetTipProperty);
                if (translated != null) inline.ToolTip = translated;
            }
        }
    }

    private static void LocalizeColumns(DataGrid dg)
    {
        // Only unbound string headers are translated. A header given as an element, or a bound
        // header, is left as is.
        foreach (var col in dg.Columns)
        {
            if (col.Header is string str && !IsComputed(col, DataGridColumn.HeaderProperty))
            {
                string translated = ResolveText(col, str, OriginalZhColHeaderProperty, LastSetColHeaderProperty);
                if (translated != null) col.Header = translated;
            }
        }
    }

    private static void LocalizeMenuItems(ItemCollection items, int depth)
    {
        // Recursion stops after nine nested levels (depths 0 through 8), which bounds the walk
        // over deeply nested menus.
        if (depth > 8) return;
        // ToList takes a snapshot. Items that are not DependencyObjects are data and are skipped.
        // Every other item, separators included, goes through LocalizeElement with its own text
        // treated as static.
        foreach (var item in items.Cast<object>().ToList())
        {
            if (item is DependencyObject dobj)
            {
                LocalizeElement(dobj, false);
                // A submenu bound to ItemsSource holds data objects, so only inline submenus are
                // descended.
                if (dobj is ItemsControl sub && sub.ItemsSource == null && sub.Items.Count > 0)
                    LocalizeMenuItems(sub.Items, depth + 1);
            }
        }
    }

    /// <summary>
    /// 外部改寫已翻譯的顯示文字時同步「最後寫入值」，
    /// 避免下次掃描把這次改寫誤判為新原文。
    /// </summary>
    internal static void NoteDisplayRewrite(DependencyObject d, string oldText, string newText)
    {
        // Acts only on elements already tracked for the text slot, and only while the value this
        // class last wrote is still oldText. The next ResolveText then sees current equal to last,
        // keeps the stored original and does not adopt newText as a new source. Tooltips, headers
        // and automation names use separate pairs and are unaffected.
        if (d.GetValue(OriginalZhTextProperty) != null &&
            string.Equals((string)d.GetValue(LastSetTextProperty), oldText, StringComparison.Ordinal))
            d.SetValue(LastSetTextProperty, newText);
    }

    private static string ResolveText(DependencyObject d, string current, DependencyProperty origProp,
        DependencyProperty lastProp)
    {
        // Null is treated as empty, so the comparisons below never see null.
        current ??= "";
        string orig = (string)d.GetValue(origProp);
        // Tracked case: the element was localised before, so current is expected to equal the
        // value last written.
        if (orig != null)
        {
            string last = (string)d.GetValue(lastProp);
            // A mismatch means the value was changed from outside this class since the last pass.
            if (!string.Equals(current, last, StringComparison.Ordinal))
            {
                // 原始值已知但目前值不對應：內容被外部改動 → 含中文才視為新來源重新紀錄，
                // 否則尊重外部設定不動，並丟棄追蹤紀錄
                if (!ContainsCjk(current))
                {
                    // Example: a label translated to Ready is later set by code to Done. Done has
                    // no Chinese, so tracking is dropped, null is returned and Done stays. Later
                    // passes then ignore it as untracked non-Chinese text.
                    d.ClearValue(origProp);
                    d.ClearValue(lastProp);
                    return null;
                }
                // Chinese replacement text becomes the new original. For example, code that sets
                // 完成 over a translated label makes 完成 the source for this pass and later ones.
                orig = current;
                d.SetValue(origProp, orig);
            }
        }
        else
        {
            // Untracked case: empty or non-Chinese text, including Japanese written only in kana,
            // is never tracked or changed.
            if (current.Length == 0 || !ContainsCjk(current)) return null;   // 非 CJK 內容不追蹤
            orig = current;
            d.SetValue(origProp, orig);
        }
        // zh-TW restores the stored original; other languages use only the exact table, so
        // untranslatable Chinese comes back unchanged. Example: the original 就緒 gives Ready in
        // English. After switching back to zh-TW, current Ready equals last, so 就緒 is returned and
        // stored as the new last value.
        string translated = IsZh ? orig : TranslateUiString(orig);
        d.SetValue(lastProp, translated);
        // Returns null when nothing would change, so callers skip the assignment. The last value
        // is still stored, so the next comparison holds. An untranslatable Chinese string
        // therefore stays tracked and unchanged.
        return string.Equals(translated, current, StringComparison.Ordinal) ? null : translated;
    }

    // ---- 字串資源層：以 {DynamicResource i18n.*} 引用的文字，切換語系時以覆蓋字典重定向 ----
    private static ResourceDictionary _stringResourceOverlay;
    /// <summary>
    /// Snapshot of the Chinese i18n.* values. It stays null until the first call and is then reused
    /// for every later language switch.
    /// </summary>
    private static Dictionary<string, string> _stringResourceZh;
    /// <summary>
    /// Only keys that carry this prefix, compared ordinally, and hold a string value are collected.
    /// </summary>
    private const string StringResourcePrefix = "i18n.";

    /// <summary>切換語系時以覆蓋字典重定向字串資源（i18n.*）。</summary>
    public static void LocalizeStringResources()
    {
        // Without a running Application, as when the phrase tables are used outside WPF, there is
        // nothing to redirect.
        var app = Application.Current;
        if (app == null) return;
        var appResources = app.Resources;
        var merged = appResources.MergedDictionaries;
        // 原始中文快照（跳過自己建立的覆蓋層 → 冪等，可反覆呼叫）
        if (_stringResourceZh == null)
        {
            var sink = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only merged dictionaries are scanned, and any overlay this class built is excluded,
            // so the snapshot never holds translated values. Keys placed directly in
            // Application.Resources are not collected.
            foreach (var md in merged)
                if (!ReferenceEquals(md, _stringResourceOverlay))
                    CollectStringResources(md, sink, 0);
            // The snapshot is cached even when empty, so dictionaries added later are not picked
            // up by later calls.
            _stringResourceZh = sink;
        }
        if (_stringResourceZh.Count == 0) return;   // 沒有 i18n.* 字串資源

        // 建立本語系覆蓋字典；繁中直接移除覆蓋
        ResourceDictionary overlay = null;
        // Each value is translated with the exact table only, keeping outer whitespace. The
        // overlay holds every key, so a key with no translation maps to its Chinese text.
        if (!IsZh)
        {
            overlay = new ResourceDictionary();
            foreach (var (zhKey, zhText) in _stringResourceZh)
                overlay[zhKey] = TranslateUiString(zhText);
        }

        // A resource lookup prefers the most recently added merged dictionary. Appending the
        // overlay therefore lets its values hide the originals, and DynamicResource references
        // pick up the change. Replacing the overlay at its old index keeps exactly one overlay
        // across repeated switches. If the old overlay is no longer in the collection, the new one
        // is appended.
        int idx = _stringResourceOverlay != null ? merged.IndexOf(_stringResourceOverlay) : -1;
        if (overlay == null)
        {
            // Returning to zh-TW removes the overlay, so the original values resolve again.
            if (idx >= 0) merged.RemoveAt(idx);
        }
        else if (idx >= 0) merged[idx] = overlay;
        else merged.Add(overlay);
        // This becomes null after a switch to zh-TW, so the next switch to another language
        // appends a fresh overlay.
        _stringResourceOverlay = overlay;
    }

    /// <summary>遞迴收集字串資源（合併字典 + 具 i18n. 前綴鍵），first-wins。</summary>
    private static void CollectStringResources(ResourceDictionary rd, Dictionary<string, string> sink, int depth)
    {
        // Dictionaries nested deeper than depth 6 are not scanned.
        if (depth > 6) return;
        // Nested merged dictionaries are visited before a dictionary's own keys, and TryAdd keeps
        // the first value seen. For a duplicated key, a nested value therefore wins over its
        // parent's, and an earlier dictionary wins over a later one.
        foreach (ResourceDictionary child in rd.MergedDictionaries)
            CollectStringResources(child, sink, depth + 1);
        foreach (var key in rd.Keys)
        {
            // The indexer can return a non-string resource; those entries are skipped.
            if (key is string s && s.StartsWith(StringResourcePrefix, StringComparison.Ordinal)
                && rd[s] is string text)
                sink.TryAdd(s, text);
        }
    }

    /// <summary>是否含 CJK 統一表意文字（U+4E00–U+9FFF）。</summary>
    private static bool ContainsCjk(string s)
    {
        // Only the main CJK Unified Ideographs block counts, checked one UTF-16 unit at a time. 設定
        // returns true; kana-only text such as ヘルプ, Latin text and ideographs outside the range
        // return false.
        foreach (char c in s)
        {
            if (c >= '\u4E00' && c <= '\u9FFF') return true;
        }
        return false;
    }

    // ---- 整棵子樹由程式動態填入：只處理提示文字與欄名 ----
    private static readonly HashSet<string> DynamicSubtreeNames = new(StringComparer.Ordinal) { "Editor", "IssueText", "ExportErrorText", "ParamList", "CheckList", "FileList", "ScenarioGrid", "SweepGrid", "ReportView", "ReportNav" };

    // ---- 自身文字由程式動態設定：只豁免自身文字 ----
    private static readonly HashSet<string> DynamicTextNames = new(StringComparer.Ordinal) { "BrandText", "LicenseBadge", "ProjectName", "ProjectPath", "VersionText", "LangButton", "UnitSystemButton", "ZoomButton", "ThemeButton", "SplitViewButton", "DetachViewButton", "RunLabel", "StatusText", "MapTimeText" };
}
