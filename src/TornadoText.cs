/*
 * Holds the trilingual labels of the tornado sensitivity-scan window: module menu items,
 * per-module parameter field names, status lines and chart legend text. Each member hands Chinese,
 * English and Japanese variants to UiI18n.Pick through P and is evaluated again on every read. The
 * formatted members only format the labels and numbers the caller supplies. ModuleOption maps
 * fixed module keys to menu text.
 */
namespace HydroStudio;

/// <summary>
/// 敏感度掃描視窗（雙向龍捲風圖）的 UI 文字：掃描模組選單、可掃描參數欄名與狀態列對話。
/// </summary>
internal static class TornadoText
{
    /// <summary>
    /// This uses the same zh, en, ja argument order as the other text classes.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string PanelTitle => P(
        "🌪 關鍵參數敏感度掃描（水平雙向龍捲風排序圖）",
        "🌪 Key parameter sensitivity scan (tornado chart)",
        "🌪 主要パラメータ感度分析（トルネード図）");

    public static string ScanButton => P(
        "🌪 啟動 ±10%／±20% 背景多執行緒掃描",
        "🌪 Run ±10% / ±20% background scan",
        "🌪 ±10%／±20% のバックグラウンド並列スキャンを実行");

    /// <summary>
    /// The 3-to-6 count and the ±10% and ±20% steps are wording only; nothing in this class checks
    /// or applies them.
    /// </summary>
    public static string InitialStatus => P(
        "請勾選 3～6 項關鍵輸入參數，點擊掃描將在背景多執行緒施加 ±10% 與 ±20% 微擾重算並標明最大控制因子。",
        "Check 3 to 6 key input parameters and run the scan: each one is perturbed by ±10% and ±20% and recalculated in background threads, and the governing factor is highlighted.",
        "主要な入力パラメータを 3～6 項目選択してスキャンを実行すると、各項目を ±10% と ±20% 変動させてバックグラウンドで並列再計算し、最大の支配要因を表示します。");

    public static string Running => P(
        "⏳ 背景多執行緒正在施加 -20%、-10%、+10%、+20% 微擾重算中…",
        "⏳ Recalculating with -20%, -10%, +10% and +20% perturbations in background threads…",
        "⏳ -20%、-10%、+10%、+20% の変動でバックグラウンド再計算中…");

    public static string NeedSelection => P(
        "請至少勾選 3～6 項關鍵輸入參數再執行龍捲風敏感度掃描。",
        "Check 3 to 6 key input parameters before running the tornado sensitivity scan.",
        "トルネード感度スキャンを実行する前に、主要な入力パラメータを 3～6 項目選択してください。");

    public static string ScanDone => P("已完成敏感度掃描", "Sensitivity scan completed", "感度スキャンが完了しました");

    /// <summary>
    /// All three numbers use three decimals, so swing 0.1234 from 1.2 to 1.3234 prints as Δ =
    /// 0.123, from 1.200 to 1.323; the label is inserted as given.
    /// </summary>
    public static string TopFactor(string label, double swing, double from, double to) => P(
        $"👑 最大控制因子：「{label}」（±20% 微擾擺幅 Δ = {swing:0.000}，由 {from:0.000} 變化至 {to:0.000}）",
        $"👑 Governing factor: \"{label}\" (±20% swing Δ = {swing:0.000}, from {from:0.000} to {to:0.000})",
        $"👑 最大支配要因：「{label}」（±20% 変動時の振れ幅 Δ = {swing:0.000}、{from:0.000} から {to:0.000} に変化）");

    /// <summary>
    /// The 0.### format prints up to three decimals and drops trailing zeros, so 2.50 shows as 2.5
    /// and 3 shows as 3. The unitSuffix is appended with no space, so any separator must be part of
    /// the suffix.
    /// </summary>
    public static string Candidate(string label, double value, string unitSuffix) => P(
        $"{label}（現值 {value:0.###}{unitSuffix}）",
        $"{label} (current {value:0.###}{unitSuffix})",
        $"{label}（現在値 {value:0.###}{unitSuffix}）");

    /// <summary>
    /// Chinese and Japanese separate the parts with U+3000 ideographic spaces and a full-width bar,
    /// while English uses three ASCII spaces and an ASCII bar; baseValue uses three decimals.
    /// </summary>
    public static string Legend(string metric, double baseValue) => P(
        $"基準 {metric} = {baseValue:0.000}\u3000｜\u3000橘紅棒：參數 -20% / -10%\u3000｜\u3000寶藍棒：參數 +10% / +20%",
        $"Base {metric} = {baseValue:0.000}   |   Red bars: parameter -20% / -10%   |   Blue bars: parameter +10% / +20%",
        $"基準 {metric} = {baseValue:0.000}\u3000｜\u3000赤のバー：パラメータ -20% / -10%\u3000｜\u3000青のバー：パラメータ +10% / +20%");

    public static string Swing(double swing) => P($"擺幅 Δ={swing:0.000}", $"Swing Δ={swing:0.000}", $"振れ幅 Δ={swing:0.000}");

    /// <summary>模組與參數名 → 「模組｜參數」顯示。</summary>
    public static string ParamLabel(string module, string name) => P(module + "｜" + name, module + " | " + name, module + "｜" + name);

    /// <summary>
    /// This is a bare unit word with no leading space, so as a Candidate suffix it sits directly
    /// against the number.
    /// </summary>
    public static string UnitBlows => P("擊", "blows", "回");

    /// <summary>
    /// These are plain module names, shorter than the ModuleOption menu texts and without emoji.
    /// </summary>
    public static string ModSlope => P("邊坡穩定", "Slope stability", "斜面安定");
    public static string ModWall => P("擋土牆", "Retaining wall", "擁壁");
    public static string ModExcavation => P("深開挖", "Deep excavation", "掘削");
    public static string ModPile => P("基樁", "Piles", "杭");
    public static string ModOutflow => P("洪峰滯洪", "Peak flow detention", "洪水調節");
    public static string ModScour => P("橋墩沖刷", "Pier scour", "橋脚洗掘");
    public static string ModGeoSwc => P("大地水保", "Geotech & SWC", "地盤・水土保持");

    /// <summary>
    /// Keys match by exact, case-sensitive string comparison; an unknown key such as Slope falls to
    /// the discard arm and is returned unchanged in every language.
    /// </summary>
    public static string ModuleOption(string key) => key switch
    {
        "project" => P("📂 當前開啟專案自動偵測（核心多執行緒實算）", "📂 Auto-detect from the open project (multi-threaded core runs)", "📂 開いているプロジェクトから自動検出（コアで並列実計算）"),
        "slope" => P("⛰ 邊坡穩定模組（φ'、c'、坡角、水壓比）", "⛰ Slope stability (φ', c', slope angle, pore pressure ratio)", "⛰ 斜面安定（φ'、c'、勾配角、間隙水圧比）"),
        "wall" => P("🧱 擋土牆模組（牆踵寬、牆高、內摩擦角、摩擦係數）", "🧱 Retaining wall (heel width, height, friction angle, base friction)", "🧱 擁壁（かかと幅、壁高、内部摩擦角、摩擦係数）"),
        "excavation" => P("🏗 深開挖模組（連續壁長、開挖深、Su、單位重、超載）", "🏗 Deep excavation (wall length, depth, Su, unit weight, surcharge)", "🏗 掘削（連続壁長、掘削深さ、Su、単位体積重量、上載荷重）"),
        "pile" => P("🔩 基樁模組（樁長、樁徑、平均 SPT-N、設計軸力）", "🔩 Piles (length, diameter, average SPT-N, design axial load)", "🔩 杭（杭長、杭径、平均 SPT-N、設計軸力）"),
        "outflow" => P("🌊 洪峰滯洪模組（滯洪容積、CN 值、放流孔徑、面積）", "🌊 Peak flow detention (pond volume, CN, orifice diameter, area)", "🌊 洪水調節（調整池容量、CN 値、放流孔径、面積）"),
        "scour" => P("🌉 橋墩沖刷模組（墩寬、流速、水深、基礎埋深）", "🌉 Pier scour (pier width, velocity, depth, foundation embedment)", "🌉 橋脚洗掘（橋脚幅、流速、水深、基礎根入れ）"),
        _ => key
    };

    // ---- 深開挖模組參數欄名 -------------------------------------------------
    public static string ExcWallLength => P("連續壁總長 L", "Diaphragm wall total length L", "連続壁全長 L");
    public static string ExcDepth => P("最終開挖深度 H", "Final excavation depth H", "最終掘削深さ H");
    public static string ExcSu => P("坑底黏土不排水剪力強度 Su", "Undrained shear strength of base clay Su", "掘削底粘土の非排水せん断強さ Su");
    public static string ExcUnitWeight => P("土體單位重 γ", "Soil unit weight γ", "土の単位体積重量 γ");
    public static string ExcSurcharge => P("地表施工超載 q", "Surface construction surcharge q", "地表面の施工上載荷重 q");

    // ---- 基樁模組參數欄名 -----------------------------------------------------
    public static string PileLength => P("樁長 L", "Pile length L", "杭長 L");
    /// <summary>
    /// As in every group, the symbols after the words (L, D, P and the SPT-N term) stay the same
    /// across languages, so only the wording changes with the language.
    /// </summary>
    public static string PileDiameter => P("樁徑 D", "Pile diameter D", "杭径 D");
    public static string PileSptN => P("沿樁身平均 SPT-N 值", "Average SPT-N along the shaft", "杭周平均 SPT-N 値");
    public static string PileAxial => P("樁頂設計軸力 P", "Design axial load at pile head P", "杭頭の設計軸力 P");

    // ---- 橋墩沖刷模組參數欄名 ------------------------------------------------
    public static string ScourPierWidth => P("墩柱有效寬度 b", "Effective pier width b", "橋脚有効幅 b");
    public static string ScourVelocity => P("接近流速 V", "Approach velocity V", "接近流速 V");
    public static string ScourDepth => P("接近水深 y0", "Approach flow depth y0", "接近水深 y0");
    public static string ScourFoundation => P("基礎埋置深度 Df", "Foundation embedment depth Df", "基礎根入れ深さ Df");

    // ---- 擋土牆模組參數欄名 ---------------------------------------------------
    public static string WallHeel => P("底版牆踵寬度 B_heel", "Heel width B_heel", "底版かかと幅 B_heel");
    /// <summary>
    /// WallHeight and ExcDepth both end in H; where ParamLabel is used, its module prefix keeps the
    /// two apart.
    /// </summary>
    public static string WallHeight => P("擋土總高 H", "Total retained height H", "擁壁全高 H");
    public static string WallPhi => P("背填土內摩擦角 φ", "Backfill friction angle φ", "裏込め土の内部摩擦角 φ");
    public static string WallMu => P("基底摩擦係數 μ", "Base friction coefficient μ", "底面摩擦係数 μ");

    // ---- 洪峰滯洪模組參數欄名 -------------------------------------------------
    public static string OutPondVolume => P("滯洪池有效容積 V", "Detention pond effective volume V", "調整池有効容量 V");
    public static string OutCn => P("開發後曲線號碼 CN", "Post-development curve number CN", "開発後 CN 値");
    /// <summary>
    /// OutOrifice and PileDiameter share the symbol D, and OutPondVolume shares V with
    /// ScourVelocity, so the labels alone are not unique keys.
    /// </summary>
    public static string OutOrifice => P("放流孔口管徑 D", "Outlet orifice diameter D", "放流オリフィス径 D");
    public static string OutArea => P("集水面積 A", "Catchment area A", "集水面積 A");

    // ---- 邊坡穩定模組參數欄名 -------------------------------------------------
    public static string SlopePhi => P("有效內摩擦角 φ'", "Effective friction angle φ'", "有効内部摩擦角 φ'");
    /// <summary>
    /// The primes on φ' in SlopePhi and on c' here mark effective-stress values and set these
    /// labels apart from WallPhi's plain φ.
    /// </summary>
    public static string SlopeC => P("有效凝聚力 c'", "Effective cohesion c'", "有効粘着力 c'");
    public static string SlopeAngle => P("坡面傾角 β", "Slope angle β", "斜面勾配角 β");
    public static string SlopeRu => P("孔隙水壓比 ru", "Pore pressure ratio ru", "間隙水圧比 ru");
}
