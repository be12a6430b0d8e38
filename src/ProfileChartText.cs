/*
 * Supplies the captions, series names, axis titles and status messages for the profile charts as
 * localized text. Each member hands a Chinese, an English and a Japanese variant to one helper,
 * which leaves the choice to UiI18n.Pick. Members with arguments splice names, counts, times and
 * elevations into all three variants before the choice is made. They use fixed numeric formats, so
 * elevations show three decimals and times one. Nothing is cached: every property read or method
 * call re-runs the selection.
 */
namespace HydroStudio;

/// <summary>
/// Chart titles, series names, axis labels and info text for the longitudinal profile window
/// (drag-to-regrade, animation, receiving-water long section, ditch cross-section,
/// sewer manholes/grades, road PVI). Follows the app UI culture.
/// </summary>
internal static class ProfileChartText
{
    /// <summary>
    /// The argument order is Chinese, English, Japanese, and every member below keeps it. All three
    /// are strings, so swapping two would compile and simply show the wrong language.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // Common controls
    public static string Play => P("▶ 播放", "▶ Play", "▶ 再生");
    /// <summary>
    /// The glyph prefix is part of each variant, so the button keeps its icon whichever language is
    /// picked.
    /// </summary>
    public static string Pause => P("⏸ 暫停", "⏸ Pause", "⏸ 一時停止");
    /// <summary>
    /// The English variant has a trailing space, while the Chinese and Japanese variants are a
    /// single full-width semicolon with none. Joining with this value therefore gives spacing
    /// suited to each language without extra padding.
    /// </summary>
    public static string ListSep => P("；", "; ", "；");

    // Project source identification
    public static string SourceHgl(string from, string to, int links)
        => P($"水理縱斷面：{from} → {to}（{links} 段管渠，支援拖拉調坡與最高水頭）", $"Hydraulic profile: {from} → {to} ({links} links; drag to regrade, max head)", $"水理縦断：{from} → {to}（管路 {links} 区間、ドラッグで勾配調整・最高水頭）");
    /// <summary>
    /// The fallback name comes from the bare number with no padding, so 3 gives "Trunk #3".
    /// </summary>
    public static string TrunkDefault(int n) => P($"幹線 #{n}", $"Trunk #{n}", $"幹線 #{n}");
    public static string SourceSewer(string name) => P($"下水道縱斷面：{name}（支援人孔管底拖拉調坡與管線碰撞紅綠燈）", $"Sewer profile: {name} (drag manhole inverts to regrade; utility clash indicators)", $"下水道縦断：{name}（マンホール管底をドラッグして勾配調整、埋設管干渉の信号表示）");
    public static string RoadDefault(int n) => P($"道路 #{n}", $"Road #{n}", $"道路 #{n}");
    public static string SourceRoad(string name) => P($"道路縱斷面：{name}（支援變坡點 PVI 拖拉調坡）", $"Road profile: {name} (drag PVIs to regrade)", $"道路縦断：{name}（PVI をドラッグして勾配調整）");
    public static string SourceReceivingLong => P("受納水體縱斷面（渠底、各重現期距水面）", "Receiving water profile (bed, water surface per return period)", "放流先水路縦断（水路底、各再現期間の水面）");
    public static string SourceReceivingSection(string id) => P($"受納水體斷面 {id}（各重現期距水位）", $"Receiving water section {id} (water level per return period)", $"放流先水路断面 {id}（各再現期間の水位）");
    public static string SourceDitch(string name) => P($"排水溝斷面：{name}（設計水深）", $"Drainage ditch section: {name} (design depth)", $"排水路断面：{name}（設計水深）");

    // Hydraulic profile
    public static string SeriesRimGround => P("人孔頂（地面）", "Manhole rim (ground)", "マンホール天端（地盤）");
    public static string SeriesCrown => P("管頂", "Pipe crown", "管頂");
    public static string SeriesInvert => P("管底", "Pipe invert", "管底");
    /// <summary>
    /// A full-width bar in Chinese and Japanese, and a spaced ASCII bar in English, separate the
    /// fixed label from caseName. SeriesInstantHgl uses the same pattern, so both series for one
    /// case end with the same name.
    /// </summary>
    public static string SeriesMaxHead(string caseName) => P($"最高水頭｜{caseName}", $"Max head | {caseName}", $"最高水頭｜{caseName}");
    public static string RimReached(string caseName, int count) => P($"{caseName}：{count} 處人孔水頭達人孔頂", $"{caseName}: head reaches the rim at {count} manholes", $"{caseName}：{count} か所のマンホールで水頭が天端に到達");
    /// <summary>
    /// The 0.0 format rounds tMin to one decimal, so 12.36 gives "t = 12.4 min". The decimal
    /// separator comes from the current culture during interpolation, not from the language variant
    /// chosen.
    /// </summary>
    public static string SeriesInstantHgl(string caseName, double tMin) => P($"瞬時 HGL｜{caseName}（t = {tMin:0.0} 分）", $"Instant HGL | {caseName} (t = {tMin:0.0} min)", $"瞬時 HGL｜{caseName}（t = {tMin:0.0} 分）");
    public static string FrameStats(string caseName, int surcharged, int flooding)
        => P($"{caseName}：滿管 {surcharged} 段、溢流 {flooding} 處", $"{caseName}: {surcharged} links surcharged, {flooding} nodes flooding", $"{caseName}：満管 {surcharged} 区間、溢水 {flooding} か所");
    /// <summary>
    /// step, count and stats are inserted as given. For 12.0, 3, 40 and a stats text S, the English
    /// result is "t = 12.0 min (3/40) | S".
    /// </summary>
    public static string HglTime(double tMin, int step, int count, string stats)
        => P($"t = {tMin:0.0} 分（{step}/{count}）｜{stats}", $"t = {tMin:0.0} min ({step}/{count}) | {stats}", $"t = {tMin:0.0} 分（{step}/{count}）｜{stats}");
    public static string HglTitleAnimated(string path, double tMin)
        => P($"水理縱斷面 {path}（瞬時 t = {tMin:0.0} 分 ＆ 最高水頭包絡線）", $"Hydraulic profile {path} (instant t = {tMin:0.0} min & max head envelope)", $"水理縦断 {path}（瞬時 t = {tMin:0.0} 分 ＆ 最高水頭包絡線）");
    /// <summary>
    /// Static counterpart of HglTitleAnimated, without the time or the envelope note.
    /// </summary>
    public static string HglTitle(string path) => P($"水理縱斷面 {path}", $"Hydraulic profile {path}", $"水理縦断 {path}");

    // Receiving water long section
    public static string AxisDistanceAlongPipe => P("沿管線距離 (m)", "Distance along pipe (m)", "管路沿い距離 (m)");
    public static string AxisElevation => P("高程 (m)", "Elevation (m)", "標高 (m)");
    public static string SeriesChannelBed => P("渠底", "Channel bed", "水路底");
    public static string SeriesWaterSurface(int returnPeriod) => P($"{returnPeriod} 年水面", $"{returnPeriod}-yr water surface", $"{returnPeriod} 年水面");
    /// <summary>
    /// elev keeps three decimals, so 25 and 3.14159 give "25-yr flood level at outfall 3.142 m".
    /// </summary>
    public static string OutfallFloodLevel(int returnPeriod, double elev)
        => P($"{returnPeriod} 年排入點洪水位 {elev:0.000} m", $"{returnPeriod}-yr flood level at outfall {elev:0.000} m", $"{returnPeriod} 年 放流点洪水位 {elev:0.000} m");

    // Receiving water cross-section
    public static string ReceivingLongTitle => P("受納水體縱斷面", "Receiving water profile", "放流先水路縦断");
    public static string AxisDistanceFromStart => P("距起始斷面 (m)", "Distance from first section (m)", "始点断面からの距離 (m)");
    public static string SeriesSection(string id) => P($"斷面 {id}", $"Section {id}", $"断面 {id}");
    /// <summary>
    /// wsel is printed with three decimals but, unlike OutfallFloodLevel, with no unit.
    /// </summary>
    public static string SeriesWaterLevel(int returnPeriod, double wsel) => P($"{returnPeriod} 年水位 {wsel:0.000}", $"{returnPeriod}-yr water level {wsel:0.000}", $"{returnPeriod} 年水位 {wsel:0.000}");
    /// <summary>
    /// Depth keeps three decimals and velocity two, the same precision DitchInfo uses for velocity
    /// and freeboard.
    /// </summary>
    public static string SectionDepthVelocity(int returnPeriod, double depth, double velocity)
        => P($"{returnPeriod} 年：水深 {depth:0.000} m、流速 {velocity:0.00} m/s", $"{returnPeriod}-yr: depth {depth:0.000} m, velocity {velocity:0.00} m/s", $"{returnPeriod} 年：水深 {depth:0.000} m、流速 {velocity:0.00} m/s");
    public static string SectionShapeMissing => P("斷面形狀未能由專案檔取得", "Section shape is not available from the project file", "断面形状をプロジェクトファイルから取得できません");
    public static string ReceivingSectionTitle(string id) => P($"受納水體斷面 {id}", $"Receiving water section {id}", $"放流先水路断面 {id}");

    // Ditch section
    public static string AxisStation => P("站距 (m)", "Station (m)", "距離 (m)");
    public static string SeriesDitchSection => P("溝斷面", "Ditch section", "排水路断面");
    /// <summary>
    /// Shares the three-decimal format with SeriesDitchDepth, so the design depth and ditch depth
    /// labels show matching precision.
    /// </summary>
    public static string SeriesDesignDepth(double depth) => P($"設計水深 {depth:0.000} m", $"Design depth {depth:0.000} m", $"設計水深 {depth:0.000} m");
    public static string SeriesDitchDepth(double depth) => P($"溝深 {depth:0.000} m", $"Ditch depth {depth:0.000} m", $"排水路深さ {depth:0.000} m");
    /// <summary>
    /// All four values are formatted before the language is chosen. Flow gets four decimals, so 0.5
    /// becomes "0.5000 cms"; velocity and Froude number get two, and freeboard gets three.
    /// </summary>
    public static string DitchInfo(double q, double velocity, double froude, double freeboard)
        => P($"設計流量 {q:0.0000} cms、流速 {velocity:0.00} m/s、福祿數 {froude:0.00}、出水高 {freeboard:0.000} m", $"Design flow {q:0.0000} cms, velocity {velocity:0.00} m/s, Froude number {froude:0.00}, freeboard {freeboard:0.000} m", $"設計流量 {q:0.0000} cms、流速 {velocity:0.00} m/s、フルード数 {froude:0.00}、余裕高 {freeboard:0.000} m");
    public static string DitchTitle(string name) => P($"排水溝斷面 {name}", $"Drainage ditch section {name}", $"排水路断面 {name}");

    // Utility crossing detail
    public static string AxisWidth => P("寬 (m)", "Width (m)", "幅 (m)");
    /// <summary>
    /// This axis measures height from the ditch bottom rather than absolute elevation, unlike
    /// AxisElevation and AxisElevationEl.
    /// </summary>
    public static string AxisHeightFromBottom => P("高（自溝底, m）", "Height (from ditch bottom, m)", "高さ（水路底から, m）");
    public static string DefaultCrossingUtility => P("既有橫越管線", "Existing crossing utility", "既設の横断埋設管");

    // Sewer longitudinal profile
    public static string SewerTrunkDefault(int n) => P($"雨水下水道幹線 #{n}", $"Storm sewer trunk #{n}", $"雨水幹線 #{n}");
    public static string SeriesRimRoad => P("人孔頂（道路完成面）", "Manhole rim (finished road surface)", "マンホール天端（道路仕上げ面）");
    public static string SeriesCrownElevation => P("管頂高程", "Pipe crown elevation", "管頂標高");
    public static string SeriesInvertDraggable => P("人孔管底高程（可拖拉調坡）", "Manhole invert elevation (draggable)", "マンホール管底標高（ドラッグで勾配調整）");
    public static string DefaultUtilityLine => P("橫越民生管線", "Crossing utility line", "横断する埋設管");
    /// <summary>
    /// The title tells the user to unlock before dragging, while SourceSewer describes the same
    /// view without that step.
    /// </summary>
    public static string SewerTitle(string name) => P($"下水道縱斷面：{name}（解鎖後可直接上下拖曳人孔管底調坡）", $"Sewer profile: {name} (unlock to drag manhole inverts up or down)", $"下水道縦断：{name}（ロック解除後、マンホール管底を上下にドラッグして勾配調整）");
    public static string AxisChainage => P("樁號里程 (m)", "Chainage (m)", "測点距離 (m)");
    public static string AxisElevationEl => P("高程 EL. (m)", "Elevation EL. (m)", "標高 EL. (m)");
    public static string SewerInfo(string name, int manholes, int crossings)
        => P($"{name}：共 {manholes} 座人孔、{crossings} 處橫越管線檢核點", $"{name}: {manholes} manholes, {crossings} utility crossing checkpoints", $"{name}：マンホール {manholes} 基、横断埋設管照査点 {crossings} か所");

    // Road vertical profile (PVI)
    public static string RoadNameDefault(int n) => P($"水保農路／山區道路 #{n}", $"Farm / mountain road #{n}", $"農道・山地道路 #{n}");
    public static string SeriesExistingGround => P("原地面縱斷面", "Existing ground profile", "現況地盤の縦断");
    public static string SeriesDesignGrade => P("道路設計縱坡線（PVI 可拖拉）", "Design grade line (draggable PVIs)", "道路計画縦断線（PVI ドラッグ可）");
    /// <summary>
    /// Like SewerTitle, this title carries the unlock hint, here for PVIs instead of manhole
    /// inverts.
    /// </summary>
    public static string RoadTitle(string name) => P($"道路縱斷面：{name}（解鎖後可直接上下拖曳變坡點 PVI 調坡）", $"Road profile: {name} (unlock to drag PVIs up or down)", $"道路縦断：{name}（ロック解除後、PVI を上下にドラッグして勾配調整）");
    public static string AxisRoadChainage => P("道路里程 (m)", "Road chainage (m)", "道路測点距離 (m)");
    public static string RoadInfo(string name, int pvis) => P($"{name}：共 {pvis} 處變坡點 PVI", $"{name}: {pvis} PVIs", $"{name}：PVI {pvis} か所");

    // Drag-to-regrade feedback
    public static string DragUndoLabel(string nodeId, double elev) => P($"縱斷面拖拉調坡：{nodeId} 高程改為 {elev:0.000} m", $"Profile drag regrade: {nodeId} elevation set to {elev:0.000} m", $"縦断ドラッグ勾配調整：{nodeId} の標高を {elev:0.000} m に変更");
    /// <summary>
    /// This message names the Ctrl+Z shortcut, which the DragUndoLabel text does not.
    /// </summary>
    public static string DragUpdated(string nodeId, double elev) => P($"✅ 已同步更新 {nodeId} 高程 = {elev:0.000} m（可按 Ctrl+Z 單鍵復原）", $"✅ Updated {nodeId} elevation = {elev:0.000} m (Ctrl+Z to undo)", $"✅ {nodeId} の標高を {elev:0.000} m に更新しました（Ctrl+Z で元に戻せます）");
}
