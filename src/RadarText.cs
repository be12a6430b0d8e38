/*
 * Provides every user-visible string for the pre-run radar: the panel and its filter chips, the
 * status capsule and badges, the blocking-error dialog, quick-fix feedback, and the title and
 * message for each static check. Each member passes the Chinese, English and Japanese forms, in
 * that order, to UiI18n.Pick. Keyed switches turn category, target, severity, quick-fix and
 * cost-tier keys into labels, and any key they do not recognise gets a fallback label. Most
 * builders only format numbers and names supplied by the checks. The class holds no state, so its
 * members can be called in any order. WorkloadDisplay is the one member that puts other members
 * together into a single string.
 */
using System.Collections.Generic;
using System.Linq;
using HydroStudio;

namespace HydroStudio;

/// <summary>算前雷達／守門員所有使用者可見字串的集中管理（主題 Pre-run Radar）。
/// 兩語切換統一走 <see cref="UiI18n.Pick"/>（zh-tw 為預設、en／ja 為英日）。
/// 技術識別碼（欄位名 model.ground、kgf/cm²、EPSG:3826 等）一律保留原文，
/// 以免譯文破壞診斷／規範定位／判別值。</summary>
internal static class RadarText
{
    // 水保法規正式名稱
    private const string SwcRegsName = "水土保持技術規範";

    // ================================================================= 分類與定位上下文

    public static string CategoryLabel(string category) => category switch
    {
        "elevation_geometry" => UiI18n.Pick("高程與幾何", "Elevation & geometry", "標高・形状"),
        "network_topology"   => UiI18n.Pick("路網與匯流", "Network & confluence", "ネットワーク・合流"),
        "boundary_crs"       => UiI18n.Pick("邊界與座標", "Boundaries & coordinates", "境界・座標"),
        "file_syntax"        => UiI18n.Pick("檔案與語法", "Files & syntax", "ファイル・構文"),
        "physical_param"     => UiI18n.Pick("物理與法規", "Physics & regulations", "物理・法令"),
        _                    => UiI18n.Pick("一般檢核", "General check", "一般照査"),
    };

    // 定位上下文徽標（嚴格區分目標 View：參數欄位 / 地圖定位 / 剖面預覽）
    public static string TargetBadge(string targetView) => targetView switch
    {
        "map"     => UiI18n.Pick("🗺 地圖定位", "🗺 Locate on map", "🗺 地図で表示"),
        "section" => UiI18n.Pick("📐 剖面預覽", "📐 Section preview", "📐 断面プレビュー"),
        _         => UiI18n.Pick("⚙ 參數欄位", "⚙ Parameter field", "⚙ パラメータ欄"),
    };

    // ================================================================= 控制列（搜尋／重掃／收合）

    public static string SearchTip => UiI18n.Pick(
        "輸入關鍵字、元件代號或錯誤代碼篩選",
        "Filter by keyword, element ID or error code",
        "キーワード、要素 ID またはエラーコードで絞り込み");

    /// <summary>
    /// Expression-bodied properties call Pick again on every read. A string read after the UI
    /// language changes therefore comes out in the new language, so callers should not cache these
    /// values.
    /// </summary>
    public static string CloseTip => UiI18n.Pick(
        "收合算前雷達面板",
        "Collapse the pre-run radar panel",
        "計算前レーダーパネルを閉じる");

    /// <summary>
    /// The ↻ glyph is the same in all three languages, so the button keeps the same icon whichever
    /// language is selected.
    /// </summary>
    public static string RescanButton => UiI18n.Pick(
        "↻ 重掃", "↻ Rescan", "↻ 再スキャン");

    /// <summary>
    /// Tooltip for RescanButton. It says the whole scan runs again across every area, not just the
    /// filtered category.
    /// </summary>
    public static string RescanTip => UiI18n.Pick(
        "立即重新執行全領域算前靜態掃描",
        "Run the full pre-run static scan again now",
        "全分野の計算前静的スキャンを今すぐ再実行");

    /// <summary>
    /// The 📡 prefix matches SummaryCounts, so the panel header and the summary row share one icon.
    /// </summary>
    public static string PanelTitle => UiI18n.Pick(
        "📡 算前雷達全領域健檢",
        "📡 Pre-run radar: full health check",
        "📡 計算前レーダー：全分野チェック");

    // ================================================================= 篩選晶片

    public static string SeverityChip(string key) => key switch
    {
        "error"   => UiI18n.Pick("🔴 阻斷錯誤", "🔴 Blocking errors", "🔴 重大エラー"),
        "warning" => UiI18n.Pick("🟡 工程警告", "🟡 Engineering warnings", "🟡 技術的警告"),
        _         => UiI18n.Pick("全部項目", "All items", "すべて"),
    };

    /// <summary>
    /// Uses the same five category keys as CategoryLabel but shorter text for the chip row. Any
    /// other key, including null or an empty string, falls through to the "All areas" label.
    /// </summary>
    public static string CategoryChip(string key) => key switch
    {
        "elevation_geometry" => UiI18n.Pick("高程幾何", "Elevation", "標高・形状"),
        "network_topology"   => UiI18n.Pick("路網拓樸", "Topology", "トポロジ"),
        "boundary_crs"       => UiI18n.Pick("邊界座標", "Boundary/CRS", "境界・座標"),
        "file_syntax"        => UiI18n.Pick("檔案語法", "Files", "ファイル"),
        "physical_param"     => UiI18n.Pick("物理法規", "Physics/regs", "物理・法令"),
        _                    => UiI18n.Pick("全領域", "All areas", "全分野"),
    };

    // ================================================================= 摘要列

    public static string SummaryAllPassed => UiI18n.Pick(
        "🟢 算前雷達：全數檢核通過",
        "🟢 Pre-run radar: all checks passed",
        "🟢 計算前レーダー：すべての照査に合格");

    /// <summary>
    /// Both counts are printed as given, with no pluralisation logic. For example, (2, 3) gives "📡
    /// Pre-run radar: 2 error(s) · 3 warning(s)", and (0, 0) gives "0 error(s) · 0 warning(s)"
    /// rather than SummaryAllPassed.
    /// </summary>
    public static string SummaryCounts(int errs, int warns) => UiI18n.Pick(
        $"📡 算前雷達：{errs} 項錯誤 · {warns} 項警告",
        $"📡 Pre-run radar: {errs} error(s) · {warns} warning(s)",
        $"📡 計算前レーダー：エラー {errs} 件・警告 {warns} 件");

    // ================================================================= 清單狀態

    public static string ListNoIssues => UiI18n.Pick(
        "✓ 五大工程類別靜態規則（高程幾何、路網拓樸、邊界座標系、外部檔案、物理參數與法規下限）均無異常，可安心按 F5 執行計算！",
        "✓ The static rules in all five categories (elevation & geometry, network topology, boundaries & CRS, external files, physical parameters & regulatory minimums) found no issues. You can press F5 to run the calculation.",
        "✓ 5 分野の静的ルール（標高・形状、ネットワーク・トポロジ、境界・座標参照系、外部ファイル、物理パラメータ・法令下限）で異常は見つかりませんでした。F5 で計算を実行できます。");

    /// <summary>
    /// Differs from ListNoIssues: this one only says that nothing matches the active filter, and
    /// says nothing about whether the scan found issues.
    /// </summary>
    public static string ListNoMatch => UiI18n.Pick(
        "目前篩選條件下無符合之健檢項目。",
        "No items match the current filter.",
        "現在の絞り込み条件に該当する項目はありません。");

    /// <summary>
    /// The tooltip promises both navigation and focusing the related parameter. The handler that
    /// reacts to the click has to do both for the text to be accurate.
    /// </summary>
    public static string CardTip => UiI18n.Pick(
        "點擊立即飛躍定位至此問題位置並聚焦對應參數",
        "Click to jump to this issue and focus the related parameter",
        "クリックするとこの問題の位置へ移動し、該当パラメータにフォーカスします");

    /// <summary>
    /// Short label for the per-card navigation button. CardTip holds the longer explanation.
    /// </summary>
    public static string FlyButton => UiI18n.Pick(
        "🎯 一點即飛", "🎯 Go to", "🎯 移動");

    // ================================================================= 幾何一鍵修正按鈕

    public static string QuickFixLabel(string quickFix) => quickFix switch
    {
        "swap_endpoints"        => UiI18n.Pick("⇄ 一鍵對調起訖節點",     "⇄ Swap start/end nodes",     "⇄ 始点・終点を入替え"),
        "swap_culvert_inverts"  => UiI18n.Pick("⇄ 對調進出口底高程",     "⇄ Swap inlet/outlet inverts", "⇄ 呑口・吐口の底高を入替え"),
        "browse_missing_file"   => UiI18n.Pick("📂 重新指定檔案…",       "📂 Relocate file…",          "📂 ファイルを再指定…"),
        "scale_mpa_to_kgf_cm2"  => UiI18n.Pick("🔧 ×10.2 換算為 kgf/cm²", "🔧 ×10.2 convert to kgf/cm²", "🔧 ×10.2 で kgf/cm² に換算"),
        _                       => UiI18n.Pick("🔧 套用快速修正",         "🔧 Apply quick fix",         "🔧 クイック修正を適用"),
    };

    // ================================================================= 健檢膠囊

    public static string CapsuleIdle => UiI18n.Pick(
        "🟢 算前雷達", "🟢 Pre-run radar", "🟢 計算前レーダー");

    /// <summary>
    /// Lists the same five areas that CategoryLabel names, so a new category key would also need
    /// adding to this sentence.
    /// </summary>
    public static string CapsuleTip => UiI18n.Pick(
        "開啟「算前雷達全領域靜態健檢面板」：檢視高程幾何、路網拓樸、邊界座標、檔案引用與物理參數預檢結果",
        "Open the pre-run radar static health-check panel: review the pre-checks for elevation & geometry, network topology, boundaries & coordinates, file references and physical parameters",
        "「計算前レーダー 全分野静的チェックパネル」を開きます：標高・形状、ネットワーク・トポロジ、境界・座標、ファイル参照、物理パラメータの事前チェック結果を確認できます");

    /// <summary>
    /// Uses the red glyph whenever errors are part of the text. For example, (2, 5) gives "🔴 2 err
    /// · 5 warn" in English.
    /// </summary>
    public static string BadgeErrorsAndWarnings(int errorCount, int warningCount) => UiI18n.Pick(
        $"🔴 {errorCount} 錯 · {warningCount} 警",
        $"🔴 {errorCount} err · {warningCount} warn",
        $"🔴 エラー {errorCount}・警告 {warningCount}");

    /// <summary>
    /// Red counterpart for errors only. The count is not checked, so 0 still renders as "🔴 0
    /// error(s)".
    /// </summary>
    public static string BadgeErrors(int errorCount) => UiI18n.Pick(
        $"🔴 {errorCount} 項錯誤", $"🔴 {errorCount} error(s)", $"🔴 エラー {errorCount} 件");

    /// <summary>
    /// Yellow counterpart for warnings only, with the same unchecked count as BadgeErrors.
    /// </summary>
    public static string BadgeWarnings(int warningCount) => UiI18n.Pick(
        $"🟡 {warningCount} 項警告", $"🟡 {warningCount} warning(s)", $"🟡 警告 {warningCount} 件");

    /// <summary>
    /// Shares the 🟢 glyph with CapsuleIdle.
    /// </summary>
    public static string BadgeAllClear => UiI18n.Pick(
        "🟢 健檢通過", "🟢 All clear", "🟢 チェック合格");

    // ================================================================= 守門員對話框

    /// <summary>對話框內條列的單行（標題 + 摘要）。</summary>
    public static string GuardLine(string title, string message)
        => UiI18n.Pick($"  • {title}（{message}）", $"  • {title} ({message})", $"  • {title}（{message}）");

    /// <summary>其餘未列出項目之尾註。</summary>
    public static string GuardMore(int count)
        => UiI18n.Pick($"\n  …以及其餘 {count} 項阻斷錯誤",
                       $"\n  …and {count} more blocking error(s)",
                       $"\n  …ほか重大エラー {count} 件");

    /// <summary>
    /// More is inserted straight after topLines with no separator, which is why GuardMore begins
    /// with its own newline. The text says that Yes means go back and fix and No means run anyway,
    /// so the dialog's button handling must follow that mapping.
    /// </summary>
    public static string GuardMessage(int errs, string topLines, string more) => UiI18n.Pick(
        $"算前雷達偵測到 {errs} 項將導致計算失敗或物理矛盾之阻斷錯誤：\n\n{topLines}{more}\n\n已為您自動定位至第一筆問題位置。\n按「是」返回修正參數（建議），按「否」忽略警示強制執行計算。",
        $"The pre-run radar found {errs} blocking error(s) that will make the calculation fail or are physically inconsistent:\n\n{topLines}{more}\n\nThe view has been moved to the first issue.\nClick \"Yes\" to go back and fix the parameters (recommended), or \"No\" to ignore the warning and run the calculation anyway.",
        $"計算前レーダーが、計算の失敗や物理的矛盾を招く重大エラーを {errs} 件検出しました：\n\n{topLines}{more}\n\n最初の問題箇所へ自動的に移動しました。\n「はい」でパラメータの修正に戻ります（推奨）。「いいえ」で警告を無視して計算を強制実行します。");

    /// <summary>
    /// Only the part after the leading name is translated, so the caption starts the same way in
    /// every language.
    /// </summary>
    public static string GuardTitle => UiI18n.Pick(
        "HyGeoWorks 算前雷達守門員",
        "HyGeoWorks pre-run radar gatekeeper",
        "HyGeoWorks 計算前レーダー（実行前チェック）");

    // ================================================================= 命令式訊息（飛躍定位／幾何修正／檔案指定）

    /// <summary>編輯器選取來源字串值，依語言本地化。</summary>
    public static string SelectionSource => UiI18n.Pick("算前雷達", "Pre-run radar", "計算前レーダー");

    /// <summary>
    /// Title and message are joined with an em dash after a fixed 🎯 prefix. Both are inserted
    /// verbatim, so they should already be localised.
    /// </summary>
    public static string NavigatedStatus(string title, string message) => UiI18n.Pick(
        $"🎯 算前雷達定位：{title} — {message}",
        $"🎯 Pre-run radar: {title} — {message}",
        $"🎯 計算前レーダー：{title} — {message}");

    /// <summary>
    /// From and to are printed in the order given, around ⇄. The text also says the adverse slope
    /// is gone and that Ctrl+Z undoes the swap.
    /// </summary>
    public static string SwappedEndpoints(string from, string to) => UiI18n.Pick(
        $"已一鍵對調管段起訖節點（{from} ⇄ {to}），逆坡已消除（可按 Ctrl+Z 復原）。",
        $"Swapped the start and end nodes of the conduit ({from} ⇄ {to}); the adverse slope has been removed (Ctrl+Z to undo).",
        $"管路の始点・終点を入れ替えました（{from} ⇄ {to}）。逆勾配は解消されました（Ctrl+Z で元に戻せます）。");

    /// <summary>
    /// Both elevations use the 0.00 format. For example, 12.345 and 12.1 print as "12.35 m ⇄ 12.10
    /// m".
    /// </summary>
    public static string SwappedCulvertInverts(double zin, double zout) => UiI18n.Pick(
        $"已對調涵洞進出口底高程（{zin:0.00} m ⇄ {zout:0.00} m）。",
        $"Swapped the culvert inlet and outlet inverts ({zin:0.00} m ⇄ {zout:0.00} m).",
        $"カルバートの呑口・吐口の底高を入れ替えました（{zin:0.00} m ⇄ {zout:0.00} m）。");

    /// <summary>
    /// The MPa value shows at most one decimal and the kgf/cm² value is rounded to a whole number.
    /// For example, a caller passing 28 and 285.6 gets "28 MPa" and "286 kgf/cm²".
    /// </summary>
    public static string ScaledStrength(double mpa, double kgf) => UiI18n.Pick(
        $"已將材料強度由 {mpa:0.#} MPa 換算為 {kgf:0} kgf/cm²。",
        $"Converted the material strength from {mpa:0.#} MPa to {kgf:0} kgf/cm².",
        $"材料強度を {mpa:0.#} MPa から {kgf:0} kgf/cm² に換算しました。");

    /// <summary>
    /// The path is placed inside the caption unchanged, so a long path makes the dialog title long.
    /// </summary>
    public static string RelocateFileDialogTitle(string path) => UiI18n.Pick(
        $"重新指定外部資料檔（{path}）",
        $"Relocate external data file ({path})",
        $"外部データファイルの再指定（{path}）");

    /// <summary>
    /// Echoes the chosen path verbatim after the update.
    /// </summary>
    public static string FilePathUpdated(string chosen) => UiI18n.Pick(
        $"已更新檔案路徑：{chosen}",
        $"File path updated: {chosen}",
        $"ファイルパスを更新しました：{chosen}");

    // ================================================================= TOML 語法

    public static string TomlSyntaxTitle => UiI18n.Pick(
        "專案檔 TOML 語法錯誤",
        "Project file TOML syntax error",
        "プロジェクトファイルの TOML 構文エラー");

    /// <summary>
    /// Generic wording with no location or parser detail, unlike the other messages, which embed
    /// values.
    /// </summary>
    public static string TomlSyntaxFallback => UiI18n.Pick(
        "無法解析 TOML 專案設定檔，請檢查括號、引號或數值格式。",
        "Could not parse the TOML project file. Check brackets, quotes and number formats.",
        "TOML プロジェクトファイルを解析できません。括弧、引用符、数値の書式を確認してください。");

    // ================================================================= 滯洪沉砂池

    public static string PondBottomAboveTop(double bot, double top) => UiI18n.Pick(
        $"池底 ({bot:0.00}m) ≥ 池頂 ({top:0.00}m)",
        $"pond bottom ({bot:0.00}m) ≥ pond top ({top:0.00}m)",
        $"池底 ({bot:0.00}m) ≥ 池天端 ({top:0.00}m)");

    /// <summary>
    /// Takes only the orifice and dMax values. The pond bottom, the lower end of the range the text
    /// describes, is not printed.
    /// </summary>
    public static string PondOrificeOutOfRange(double ori, double dMax) => UiI18n.Pick(
        $"永久孔口底 ({ori:0.00}m) 超出池底～設計最高水位 ({dMax:0.00}m)",
        $"permanent orifice invert ({ori:0.00}m) is outside the range from pond bottom to design high water level ({dMax:0.00}m)",
        $"常用放流孔の底 ({ori:0.00}m) が池底～計画最高水位 ({dMax:0.00}m) の範囲外です");

    /// <summary>
    /// All three elevations use the 0.00 format. The text does not say which pair is out of order.
    /// </summary>
    public static string PondSpillwayInverted(double spill, double dMax, double top) => UiI18n.Pick(
        $"緊急溢洪口 ({spill:0.00}m) 與設計最高水位 ({dMax:0.00}m)／池頂 ({top:0.00}m) 高程倒置",
        $"emergency spillway ({spill:0.00}m) is inverted relative to the design high water level ({dMax:0.00}m) / pond top ({top:0.00}m)",
        $"非常用余水吐 ({spill:0.00}m) と計画最高水位 ({dMax:0.00}m)／池天端 ({top:0.00}m) の標高が逆転しています");

    /// <summary>滯洪沉砂池各條件之分號拼接（各語言保留原標點）。</summary>
    public static string PondIssuesMessage(IEnumerable<string> issues)
    {
        // Materialising the sequence once matters because all three Join calls below run: every
        // Pick argument is evaluated before Pick chooses one. A lazy query would otherwise run
        // three times. A null sequence makes ToList throw.
        var list = issues.ToList();
        // Chinese and Japanese join with a full-width semicolon and end with 。, while English uses
        // "; " and a full stop. For example, ["a", "b"] gives "a; b." in English. An empty list
        // yields only the closing punctuation.
        return UiI18n.Pick(
            string.Join("；", list) + "。",
            string.Join("; ", list) + ".",
            string.Join("；", list) + "。");
    }

    /// <summary>
    /// Title for the pond entry. The individual conditions come from the Pond* builders above,
    /// joined by PondIssuesMessage.
    /// </summary>
    public static string PondTitle(string name) => UiI18n.Pick(
        $"滯洪沉砂池「{name}」分層高程倒置",
        $"Detention/sediment pond \"{name}\": elevation levels are inverted",
        $"調整池兼沈砂池「{name}」の標高設定が逆転しています");

    // ================================================================= 涵洞逆坡

    public static string CulvertDefaultName(int number) => UiI18n.Pick(
        $"涵洞#{number}", $"Culvert #{number}", $"カルバート#{number}");

    /// <summary>
    /// The name arrives already resolved, for example from CulvertDefaultName when the culvert has
    /// no name of its own.
    /// </summary>
    public static string CulvertAdverseTitle(string name) => UiI18n.Pick(
        $"涵洞「{name}」進口底高程低於出口（逆坡）",
        $"Culvert \"{name}\": inlet invert is lower than the outlet (adverse slope)",
        $"カルバート「{name}」の呑口底高が吐口より低くなっています（逆勾配）");

    /// <summary>
    /// For example, 10.5 and 10.62 give "Inlet invert (10.50 m) &lt; outlet invert (10.62 m)."
    /// Values that differ only beyond two decimals print identically.
    /// </summary>
    public static string CulvertAdverseMessage(double zi, double zo) => UiI18n.Pick(
        $"進口底 ({zi:0.00} m) < 出口底 ({zo:0.00} m)。",
        $"Inlet invert ({zi:0.00} m) < outlet invert ({zo:0.00} m).",
        $"呑口底 ({zi:0.00} m) < 吐口底 ({zo:0.00} m)。");

    // ================================================================= 邊坡地表扭結

    public static string SlopeDefaultName(int number) => UiI18n.Pick(
        $"邊坡#{number}", $"Slope #{number}", $"斜面#{number}");

    /// <summary>
    /// Paired with SlopeGroundReversedMessage. The name may come from SlopeDefaultName.
    /// </summary>
    public static string SlopeGroundReversedTitle(string name) => UiI18n.Pick(
        $"邊坡「{name}」地表折線反向折回",
        $"Slope \"{name}\": the ground polyline doubles back",
        $"斜面「{name}」の地表線が逆戻りしています");

    /// <summary>
    /// Field name and the strictly-increasing rule are the only content; no point index or
    /// coordinate is included.
    /// </summary>
    public static string SlopeGroundReversedMessage => UiI18n.Pick(
        "model.ground 各點水平座標 X 須由左至右嚴格遞增。",
        "The horizontal X coordinates of the model.ground points must strictly increase from left to right.",
        "model.ground の各点の水平座標 X は左から右へ単調増加である必要があります。");

    /// <summary>
    /// The anchor number is printed after # exactly as passed, so it is up to the caller whether it
    /// starts at 0 or 1.
    /// </summary>
    public static string AnchorBondTitle(string name, int anchorNumber) => UiI18n.Pick(
        $"邊坡「{name}」地錨 #{anchorNumber} 錨碇長 ≤ 0",
        $"Slope \"{name}\": ground anchor #{anchorNumber} bond length ≤ 0",
        $"斜面「{name}」のグラウンドアンカー #{anchorNumber} の定着長 ≤ 0");

    /// <summary>
    /// Repeats the rule stated in the title in field form. The field name bond_length_m stays
    /// untranslated in all three languages.
    /// </summary>
    public static string AnchorBondMessage => UiI18n.Pick(
        "地錨 bond_length_m 必須為正數。",
        "The ground anchor bond_length_m must be positive.",
        "グラウンドアンカーの bond_length_m は正の値である必要があります。");

    // ================================================================= 擋土牆

    public static string WallDefaultName(int number) => UiI18n.Pick(
        $"擋土牆#{number}", $"Retaining wall #{number}", $"擁壁#{number}");

    /// <summary>
    /// The English and Japanese text compares the top with the stem base, while the Chinese says
    /// wall base. All three refer to the same pair of widths passed to WallTopWiderMessage.
    /// </summary>
    public static string WallTopWiderTitle(string name) => UiI18n.Pick(
        $"擋土牆「{name}」牆頂寬大於牆底寬",
        $"Retaining wall \"{name}\": top width is greater than the stem base width",
        $"擁壁「{name}」の天端幅がたて壁下端幅より大きくなっています");

    /// <summary>
    /// Top first, bottom second, each with two decimals.
    /// </summary>
    public static string WallTopWiderMessage(double top, double bottom) => UiI18n.Pick(
        $"牆頂寬 ({top:0.00} m) > 牆底寬 ({bottom:0.00} m)。",
        $"Top width ({top:0.00} m) > stem base width ({bottom:0.00} m).",
        $"天端幅 ({top:0.00} m) > たて壁下端幅 ({bottom:0.00} m)。");

    /// <summary>
    /// Paired with WallBaseSumMessage, which carries the numbers.
    /// </summary>
    public static string WallBaseSumTitle(string name) => UiI18n.Pick(
        $"擋土牆「{name}」底版總寬與分項和矛盾",
        $"Retaining wall \"{name}\": total base width does not match the sum of its parts",
        $"擁壁「{name}」の底版全幅が各部の合計と一致しません");

    /// <summary>
    /// For example, a total of 3.2 against a toe 0.8, stem 0.5 and heel 1.7 sum of 3.0 prints "3.20
    /// m ≠ … 3.00 m". Differences smaller than the two-decimal display can show two equal numbers.
    /// </summary>
    public static string WallBaseSumMessage(double total, double sum) => UiI18n.Pick(
        $"底版總寬 ({total:0.00} m) ≠ 趾版 + 牆底 + 踵版 ({sum:0.00} m)。",
        $"Total base width ({total:0.00} m) ≠ toe + stem base + heel ({sum:0.00} m).",
        $"底版全幅 ({total:0.00} m) ≠ つま先版 + たて壁下端 + かかと版 ({sum:0.00} m)。");

    // ================================================================= 水保合規

    public static string BufferDefaultName => UiI18n.Pick(
        "挖填放坡區", "Cut/fill slope area", "切盛土の法面区域");

    /// <summary>
    /// The English and Japanese titles quote SwcRegsName, the regulation's Chinese title, while the
    /// Chinese text uses its own short form. The 10 m limit is fixed text here, not a parameter.
    /// </summary>
    public static string Buffer167Title(string name) => UiI18n.Pick(
        $"「{name}」邊坡緩衝帶不足 10 m（水保第 167 條）",
        $"\"{name}\": slope buffer zone is less than 10 m (Soil and Water Conservation Technical Regulations ({SwcRegsName}), Art. 167)",
        $"「{name}」の法面緩衝帯が 10 m 未満です（『{SwcRegsName}』第 167 条）");

    /// <summary>
    /// Distance is shown with one decimal. A measured 9.96 m therefore prints as "10.0 m &lt; the
    /// statutory 10.0 m".
    /// </summary>
    public static string Buffer167Message(double minD) => UiI18n.Pick(
        $"開挖坡頂／填方坡趾距基地毗鄰界址最近僅 {minD:0.0} m < 法定 10.0 m。",
        $"The cut crest / fill toe is only {minD:0.0} m from the adjoining site boundary at its closest point (< the statutory 10.0 m).",
        $"切土法肩・盛土法尻から隣地境界までの最短距離は {minD:0.0} m で、法定の 10.0 m 未満です。");

    /// <summary>
    /// The name is the ditch whose from reference is broken. The missing target is printed by
    /// DitchUpstreamMissingMessage.
    /// </summary>
    public static string DitchUpstreamMissingTitle(string name) => UiI18n.Pick(
        $"水保排水溝「{name}」上游溝段不存在",
        $"SWC drainage ditch \"{name}\": upstream ditch does not exist",
        $"水土保持排水路「{name}」の上流水路が存在しません");

    /// <summary>
    /// [[swc.ditches]] and from are the project file's own table and key names, printed unchanged.
    /// </summary>
    public static string DitchUpstreamMissingMessage(string upstream) => UiI18n.Pick(
        $"from 引用之 \"{upstream}\" 未定義於 [[swc.ditches]]。",
        $"\"{upstream}\" referenced by from is not defined in [[swc.ditches]].",
        $"from で参照している \"{upstream}\" が [[swc.ditches]] に定義されていません。");

    /// <summary>
    /// The name identifies one ditch on the loop. The full loop is printed by DitchCycleMessage.
    /// </summary>
    public static string DitchCycleTitle(string name) => UiI18n.Pick(
        $"水保排水溝匯流發生有向迴圈（{name}）",
        $"SWC drainage ditches form a directed loop ({name})",
        $"水土保持排水路の合流に有向ループがあります（{name}）");

    /// <summary>
    /// The chain arrives pre-formatted by the caller and is inserted verbatim before the final full
    /// stop.
    /// </summary>
    public static string DitchCycleMessage(string chain) => UiI18n.Pick(
        $"閉合匯流路徑：{chain}。",
        $"Closed flow path: {chain}.",
        $"閉じた合流経路：{chain}。");

    // ================================================================= 地表分區

    public static string ZoneDefaultName(int number) => UiI18n.Pick(
        $"分區#{number}", $"Zone #{number}", $"区域#{number}");

    /// <summary>
    /// Paired with ZoneSelfIntersectMessage. The name may come from ZoneDefaultName.
    /// </summary>
    public static string ZoneSelfIntersectTitle(string name) => UiI18n.Pick(
        $"地表分區「{name}」多邊形自相交扭結",
        $"Surface zone \"{name}\": polygon is self-intersecting",
        $"地表区域「{name}」のポリゴンが自己交差しています");

    /// <summary>
    /// Gives no vertex index, only the instruction to reorder vertices.
    /// </summary>
    public static string ZoneSelfIntersectMessage => UiI18n.Pick(
        "多邊形邊線發生八字交叉，請修正頂點順序。",
        "Polygon edges cross each other (figure-eight). Fix the vertex order.",
        "ポリゴンの辺が 8 の字状に交差しています。頂点の順序を修正してください。");

    /// <summary>
    /// The two names are printed in the order passed.
    /// </summary>
    public static string ZoneOverlapTitle(string nameA, string nameB) => UiI18n.Pick(
        $"地表分區「{nameA}」與「{nameB}」重疊",
        $"Surface zones \"{nameA}\" and \"{nameB}\" overlap",
        $"地表区域「{nameA}」と「{nameB}」が重なっています");

    /// <summary>
    /// Area is printed with one decimal. The 1.0 m² threshold appears only as text and is not
    /// compared here.
    /// </summary>
    public static string ZoneOverlapMessage(double area) => UiI18n.Pick(
        $"兩分區重疊面積約 {area:0.0} m²（> 1.0 m²），參數覆寫將產生歧義。",
        $"The two zones overlap by about {area:0.0} m² (> 1.0 m²), so the parameter overrides are ambiguous.",
        $"2 つの区域の重なり面積は約 {area:0.0} m²（> 1.0 m²）で、パラメータの上書きが曖昧になります。");

    // ================================================================= 外部檔遺失

    public static string FileMissingTitle(string file) => UiI18n.Pick(
        $"外部引用檔案遺失：{file}", $"Referenced external file is missing: {file}", $"参照している外部ファイルがありません：{file}");

    /// <summary>
    /// The full path is wrapped in backticks in all three languages. The button it mentions is the
    /// browse_missing_file quick fix labelled in QuickFixLabel.
    /// </summary>
    public static string FileMissingMessage(string fullPath) => UiI18n.Pick(
        $"找不到檔案 `{fullPath}`，可點擊下方按鈕重新指定。",
        $"File `{fullPath}` was not found. Click the button below to relocate it.",
        $"ファイル `{fullPath}` が見つかりません。下のボタンで再指定できます。");

    // ================================================================= Shapefile 附屬（.shx/.dbf）

    public static string ShpSidecarTitle(string file) => UiI18n.Pick(
        $"Shapefile `{file}` 缺少 .shx 或 .dbf 附屬檔",
        $"Shapefile `{file}` is missing its .shx or .dbf companion file",
        $"Shapefile `{file}` に .shx または .dbf の付属ファイルがありません");

    /// <summary>
    /// Takes no argument. The file name appears only in ShpSidecarTitle.
    /// </summary>
    public static string ShpSidecarMessage => UiI18n.Pick(
        "Shapefile 須包含同主檔名之 .shx 與 .dbf 方能讀取幾何與屬性。",
        "A shapefile needs .shx and .dbf files with the same base name to read its geometry and attributes.",
        "形状と属性を読み込むには、同じ名前の .shx と .dbf が必要です。");

    // ================================================================= 曼寧糙度 n

    public static string ManningTitle(double n) => UiI18n.Pick(
        $"曼寧係數 n = {n:0.####} 超出常規範圍 [0.008, 0.25]",
        $"Manning's n = {n:0.####} is outside the usual range [0.008, 0.25]",
        $"マニングの粗度係数 n = {n:0.####} が通常の範囲 [0.008, 0.25] を外れています");

    /// <summary>
    /// The title prints n with up to four decimals, so 0.035 shows as "0.035" and a mistyped 35
    /// shows as "35". The range [0.008, 0.25] is only text.
    /// </summary>
    public static string ManningMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 之曼寧糙度異常，請確認是否小數點誤植。",
        $"The Manning roughness in field `{path}` is abnormal. Check for a misplaced decimal point.",
        $"欄 `{path}` の粗度係数が異常です。小数点の位置を確認してください。");

    // ================================================================= CN

    public static string CnTitle(double cn) => UiI18n.Pick(
        $"曲線號碼 CN = {cn:0.#} 超出合理範圍 [30, 100]",
        $"Curve number CN = {cn:0.#} is outside the reasonable range [30, 100]",
        $"カーブナンバー CN = {cn:0.#} が妥当な範囲 [30, 100] を外れています");

    /// <summary>
    /// The title prints CN with one decimal. The bounds 30 and 100 exist only in the wording.
    /// </summary>
    public static string CnMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 之 SCS 曲線號碼超出合理區間。",
        $"The SCS curve number in field `{path}` is outside the reasonable range.",
        $"欄 `{path}` の SCS カーブナンバーが妥当な範囲を外れています。");

    // ================================================================= C

    public static string RunoffTitle(double c) => UiI18n.Pick(
        $"逕流係數 C = {c:0.###} 超出 (0, 1]",
        $"Runoff coefficient C = {c:0.###} is outside (0, 1]",
        $"流出係数 C = {c:0.###} が (0, 1] の範囲外です");

    /// <summary>
    /// The title's interval (0, 1] excludes zero, so C = 0 is described as out of range.
    /// </summary>
    public static string RunoffMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 之逕流係數超出物理定義域。",
        $"The runoff coefficient in field `{path}` is outside its physical domain.",
        $"欄 `{path}` の流出係数が物理的な定義域を外れています。");

    // ================================================================= φ

    public static string PhiTitle(double phi) => UiI18n.Pick(
        $"土壤內摩擦角 φ = {phi:0.#}° 異常",
        $"Soil friction angle φ = {phi:0.#}° is abnormal",
        $"土の内部摩擦角 φ = {phi:0.#}° が異常です");

    /// <summary>
    /// The title prints φ with one decimal. The text names both limits, 50° and negative values.
    /// </summary>
    public static string PhiMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 內摩擦角 ≥ 50° 或為負值，請確認試驗依據。",
        $"The friction angle in field `{path}` is ≥ 50° or negative. Check the test basis.",
        $"欄 `{path}` の内部摩擦角が 50° 以上または負の値です。試験の根拠を確認してください。");

    // ================================================================= fc'/fy 疑似 MPa 誤輸入

    public static string FcUnitTitle(double value) => UiI18n.Pick(
        $"混凝土強度 fc' = {value:0.#} 疑似誤將 MPa 填入 kgf/cm²",
        $"Concrete strength fc' = {value:0.#}: an MPa value may have been entered as kgf/cm²",
        $"コンクリート強度 fc' = {value:0.#}：MPa の値を kgf/cm² 欄に入力した可能性があります");

    /// <summary>
    /// The quoted typical ranges are fixed text. The conversion button it refers to is the
    /// scale_mpa_to_kgf_cm2 quick fix.
    /// </summary>
    public static string FcUnitMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 單位為 kgf/cm²（常規 210～420），可點按鈕一鍵換算。",
        $"Field `{path}` is in kgf/cm² (typically 210–420). Click the button to convert.",
        $"欄 `{path}` の単位は kgf/cm²（通常 210～420）です。ボタンで換算できます。");

    /// <summary>
    /// Mirrors FcUnitTitle for rebar strength.
    /// </summary>
    public static string FyUnitTitle(double value) => UiI18n.Pick(
        $"鋼筋強度 fy = {value:0.#} 疑似誤將 MPa 填入 kgf/cm²",
        $"Rebar strength fy = {value:0.#}: an MPa value may have been entered as kgf/cm²",
        $"鉄筋強度 fy = {value:0.#}：MPa の値を kgf/cm² 欄に入力した可能性があります");

    /// <summary>
    /// Same pattern as FcUnitMessage with the rebar range.
    /// </summary>
    public static string FyUnitMessage(string path) => UiI18n.Pick(
        $"欄位 `{path}` 單位為 kgf/cm²（常規 2800～4200），可點按鈕一鍵換算。",
        $"Field `{path}` is in kgf/cm² (typically 2800–4200). Click the button to convert.",
        $"欄 `{path}` の単位は kgf/cm²（通常 2800～4200）です。ボタンで換算できます。");

    // ================================================================= 經緯度誤填

    public static string LonLatTitle(string nodeId) => UiI18n.Pick(
        $"節點 {nodeId} 疑似誤填經緯度座標",
        $"Node {nodeId} appears to use longitude/latitude coordinates",
        $"ノード {nodeId} に経緯度座標が誤入力されている可能性があります");

    /// <summary>
    /// Coordinates print with four decimals so that degree values remain readable. The EPSG code is
    /// kept literally in every language.
    /// </summary>
    public static string LonLatMessage(double x, double y) => UiI18n.Pick(
        $"座標 ({x:0.0000}, {y:0.0000}) 落在臺灣經緯度範圍，請轉換為 TWD97 (EPSG:3826) 公尺座標。",
        $"Coordinates ({x:0.0000}, {y:0.0000}) fall within Taiwan's longitude/latitude range. Convert them to TWD97 (EPSG:3826) metre coordinates.",
        $"座標 ({x:0.0000}, {y:0.0000}) は台湾の経緯度範囲内です。TWD97 (EPSG:3826) のメートル座標に変換してください。");

    // ================================================================= 基地多邊形自相交

    public static string SitePolygonSelfIntersectTitle => UiI18n.Pick(
        "基地邊界多邊形自相交扭結",
        "Site boundary polygon is self-intersecting",
        "敷地境界ポリゴンが自己交差しています");

    /// <summary>
    /// The only self-intersection text that names the field flood2d.site_polygon. The zone version
    /// uses a name instead.
    /// </summary>
    public static string SitePolygonSelfIntersectMessage => UiI18n.Pick(
        "flood2d.site_polygon 邊線發生八字交叉自相交，請修正頂點順序。",
        "The edges of flood2d.site_polygon cross each other (figure-eight). Fix the vertex order.",
        "flood2d.site_polygon の辺が 8 の字状に自己交差しています。頂点の順序を修正してください。");

    // ================================================================= 入流暖機

    public static string WarmupTitle(string name) => UiI18n.Pick(
        $"二維入流「{name}」t=0 過陡缺暖機段",
        $"2D inflow \"{name}\": too steep at t=0 with no warm-up",
        $"2 次元流入「{name}」が t=0 で急すぎ、立ち上がり区間がありません");

    /// <summary>
    /// The percentage is printed with no decimals and the % is added here, so the value must be on
    /// a 0–100 scale. For example, 37.6 shows as "38%", while a fraction like 0.376 would show
    /// "0%".
    /// </summary>
    public static string WarmupMessage(double q0, double pctOfPeak) => UiI18n.Pick(
        $"初始 t=0 瞬間流量達 {q0:0.00} cms（占尖峰 {pctOfPeak:0}%），衝擊乾床易致震盪，建議前段由 0 緩升暖機。",
        $"The flow at t=0 is already {q0:0.00} cms ({pctOfPeak:0}% of the peak); hitting a dry bed tends to cause oscillation. Ramp the flow up gradually from 0 at the start.",
        $"t=0 の流量がすでに {q0:0.00} cms（ピークの {pctOfPeak:0}%）で、乾いた河床への衝撃で振動しやすくなります。冒頭は 0 から徐々に増加させてください。");

    // ================================================================= 外水位頂托

    public static string TailwaterTitle => UiI18n.Pick(
        "二維下游自由出流邊界底高程低於外水位",
        "2D downstream free-outflow boundary invert is below the tailwater level",
        "2 次元下流の自由流出境界の底高が外水位より低くなっています");

    /// <summary>
    /// Invert first, tailwater second, each with two decimals.
    /// </summary>
    public static string TailwaterMessage(double invert, double tailwater) => UiI18n.Pick(
        $"邊界底高程 ({invert:0.00} m) < 外水位 ({tailwater:0.00} m)，採自由出流將低估迴水頂托。",
        $"Boundary invert ({invert:0.00} m) < tailwater ({tailwater:0.00} m); a free-outflow boundary will underestimate backwater effects.",
        $"境界底高 ({invert:0.00} m) < 外水位 ({tailwater:0.00} m) のため、自由流出とすると背水の影響を過小評価します。");

    // ================================================================= 預計計算規模

    public static string FloodWorkloadPart(int cells, double dx, double dtMin) => UiI18n.Pick(
        $"2D 淹水約 {cells:N0} 格 (Δx={dx:0.#}m, 最小 CFL Δt≈{dtMin:0.000}s)",
        $"2D flood ≈ {cells:N0} cells (Δx={dx:0.#}m, min CFL Δt≈{dtMin:0.000}s)",
        $"2D 氾濫 約 {cells:N0} セル (Δx={dx:0.#}m, 最小 CFL Δt≈{dtMin:0.000}s)");

    /// <summary>
    /// N0 inserts group separators per the current culture, for example 12,345 elements.
    /// </summary>
    public static string FemWorkloadPart(int elements) => UiI18n.Pick(
        $"2D FEM 滲流約 {elements:N0} 個三角元素",
        $"2D FEM seepage ≈ {elements:N0} triangular elements",
        $"2D FEM 浸透流 約 {elements:N0} 三角形要素");

    /// <summary>
    /// Anything other than fast, moderate or heavy, including null, gets the fastest ("instant")
    /// label, so an unrecognised tier reads as the cheapest.
    /// </summary>
    public static string TierLabel(string costTier) => costTier switch
    {
        "fast"     => UiI18n.Pick("快速級 約 1～5 秒", "Fast, about 1–5 s", "高速 約 1～5 秒"),
        "moderate" => UiI18n.Pick("中度級 約 5～30 秒", "Moderate, about 5–30 s", "中程度 約 5～30 秒"),
        "heavy"    => UiI18n.Pick("重度運算 > 30 秒（建議先開快速預覽調參）",
                                  "Heavy > 30 s (use Fast Preview while tuning parameters)",
                                  "重い計算 > 30 秒（パラメータ調整中は高速プレビューの使用を推奨）"),
        _          => UiI18n.Pick("閃電級 < 0.5 秒", "Instant < 0.5 s", "瞬時 < 0.5 秒"),
    };

    /// <summary>「… · 預估耗時：tier」；zh-tw 保留全形「＋」合併字串；空 parts 時縮為單段。</summary>
    public static string WorkloadSummary(IReadOnlyList<string> parts, string tier)
    {
        // Without parts, only the tier is shown. WorkloadDisplay never reaches this branch,
        // because it returns WorkloadQuick1D when neither part exists.
        if (parts.Count == 0)
            return UiI18n.Pick($"預估計算規模：{tier}", $"Estimated workload: {tier}", $"推定計算規模：{tier}");
        // Chinese and Japanese join parts with a full-width plus, English with an ASCII plus. For
        // example, two parts plus a tier give "A + B · Estimated time: tier".
        return UiI18n.Pick(
            string.Join(" ＋ ", parts) + " · 預估耗時：" + tier,
            string.Join(" + ", parts) + " · Estimated time: " + tier,
            string.Join(" ＋ ", parts) + " · 推定所要時間：" + tier);
    }

    /// <summary>
    /// Text used when neither a 2D flood nor FEM seepage workload is present.
    /// </summary>
    public static string WorkloadQuick1D => UiI18n.Pick(
        "一維／靜力快速計算（預估耗時 < 0.5 秒）",
        "1D / static quick calculation (estimated < 0.5 s)",
        "1 次元・静的な高速計算（推定所要時間 < 0.5 秒）");

    /// <summary>面板藥丸／摘要列用之預估計算規模顯示字串。zh-tw 直接回預拼好的
    /// SummaryText；en／ja 由結構化量再本地化組出。</summary>
    public static string WorkloadDisplay(PreflightWorkloadDto wl)
    {
        // In Chinese the pre-built SummaryText is returned unchanged, so the structured fields
        // below are read only for English and Japanese. A null wl throws here.
        if (UiI18n.IsZh)
            return wl.SummaryText;
        // Falls back to the 1D/static text when neither 2D part exists, before any list is built.
        if (!wl.HasFlood2d && !wl.HasSeepageFem)
            return WorkloadQuick1D;
        // Parts are added in a fixed order: flood first, then seepage.
        var parts = new List<string>();
        // The flood part takes cell count, Δx and the minimum CFL time step from the DTO.
        if (wl.HasFlood2d)
            parts.Add(FloodWorkloadPart(wl.Flood2dCells, wl.Flood2dDxM, wl.Flood2dDtMinS));
        // The seepage part takes only the element count.
        if (wl.HasSeepageFem)
            parts.Add(FemWorkloadPart(wl.SeepageFemElements));
        // The tier key is turned into a label first, and then joined with the parts. An unknown
        // key gets TierLabel's fastest label.
        return WorkloadSummary(parts, TierLabel(wl.CostTier));
    }
}
