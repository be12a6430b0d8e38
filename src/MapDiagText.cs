/*
 * Supplies the user-facing text for the drainage network topology diagnostics: the banner, toolbar
 * button, dropdown menu, map focus status line and each diagnostic item's title and detail. Every
 * member builds its Traditional Chinese, English and Japanese variants and hands all three to P,
 * which defers to UiI18n.Pick. Nothing is cached, so each property read or method call picks the
 * language again, and a language switch shows up on the next read. Item titles and their Detail
 * counterparts are built separately, and FocusStatus combines them as title (detail).
 */
namespace HydroStudio;

/// <summary>
/// Networkcheck diagnostic message text (持久診斷面板 / 頂端警示條 / 拓樸診斷彈窗 / 地圖焦點列).
/// 所有面向使用者的診斷文字集中於此，依目前 UI 語系（<see cref="UiI18n"/>）回傳繁中 / 英文 / 日文。
/// </summary>
internal static class MapDiagText
{
    // ─────────────────────────── 小工具 ───────────────────────────

    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>多筆值之間的分隔符（清單 <c>{string.Join(分隔, ...)}</c>）。</summary>
    public static string ListSep => P("、", ", ", "、");

    // ─────────────────────────── 頂端警示條 ───────────────────────────

    public static string BannerOk =>
        P("算前管網預覽 · 拓樸檢核通過（無逆坡、孤立點或溢界）",
          "Pre-run network preview · topology check passed (no adverse slopes, isolated nodes or out-of-bounds items)",
          "計算前の管網プレビュー · トポロジー照査合格（逆勾配・孤立点・範囲外なし）");

    /// <summary>算前管網拓樸診斷示警條 / 拓樸 bar ①（⚠ 示警條）。<paramref name="errors"/> 可為 0（僅警告的情況）。</summary>
    public static string BannerIssues(int errors, int warnings) =>
        P($"算前管網拓樸診斷：{errors} 項錯誤、{warnings} 項警告（點擊工具列「🩺 拓樸診斷」定位修正）",
          $"Pre-run network topology diagnosis: {errors} errors, {warnings} warnings (click \"🩺 Topology check\" on the toolbar to locate and fix them)",
          $"計算前の管網トポロジー診断：エラー {errors} 件、警告 {warnings} 件（ツールバーの「🩺 トポロジー診断」で位置を確認して修正）");

    // ─────────────────────────── 拓樸診斷工具列按鈕 ───────────────────────────

    public static string ButtonErrors(int errors, int warnings) => warnings <= 0
        ? P($"🩺 拓樸診斷 ({errors} 錯)", $"🩺 Topology ({errors} err)", $"🩺 トポロジー診断 ({errors} エラー)")
        : P($"🩺 拓樸診斷 ({errors} 錯/{warnings} 警)", $"🩺 Topology ({errors} err/{warnings} warn)", $"🩺 トポロジー診断 ({errors} エラー/{warnings} 警告)");

    /// <summary>
    /// Reports warnings only, while ButtonErrors leaves out the warning part when warnings is zero
    /// or negative: ButtonErrors(3, 0) gives "🩺 Topology (3 err)" and ButtonErrors(3, 2) gives "🩺
    /// Topology (3 err/2 warn)".
    /// </summary>
    public static string ButtonWarnings(int warnings) =>
        P($"🩺 拓樸診斷 ({warnings} 警)", $"🩺 Topology ({warnings} warn)", $"🩺 トポロジー診断 ({warnings} 警告)");

    /// <summary>
    /// The check mark tells a passed check apart from ButtonIdle, which carries no count or mark.
    /// </summary>
    public static string ButtonOk => P("🩺 拓樸正常 ✓", "🩺 Topology OK ✓", "🩺 トポロジー正常 ✓");

    public static string ButtonIdle => P("🩺 拓樸診斷", "🩺 Topology check", "🩺 トポロジー診断");

    // ─────────────────────────── 拓樸診斷下拉選單 ───────────────────────────

    public static string MenuNoNetwork => P("目前專案尚未設定 [flood2d.network] 排水管網或基地範圍",
                                            "This project has no [flood2d.network] drainage network or site boundary yet",
                                            "このプロジェクトには [flood2d.network] の排水管網または敷地範囲が設定されていません");

    /// <summary>
    /// Lists the same three problem kinds as BannerOk, so the banner and the menu agree.
    /// </summary>
    public static string MenuAllPassed => P("✓ 排水管網拓樸與高程檢查全數通過（無逆坡、孤立點或溢界）",
                                            "✓ All drainage network topology and elevation checks passed (no adverse slopes, isolated nodes or out-of-bounds items)",
                                            "✓ 排水管網のトポロジーと標高の照査にすべて合格しました（逆勾配・孤立点・範囲外なし）");

    /// <summary>
    /// Unlike the toolbar button text, this header always prints both counts, even when one of them
    /// is zero.
    /// </summary>
    public static string MenuHeader(int errors, int warnings) =>
        P($"共偵測到 {errors} 項錯誤、{warnings} 項警告（點選立即縮放定位並聚焦參數）：",
          $"Found {errors} errors and {warnings} warnings (click one to zoom to it and focus its parameters):",
          $"エラー {errors} 件、警告 {warnings} 件を検出しました（クリックすると位置へズームしてパラメータを表示します）：");

    /// <summary>
    /// Uses plain concatenation rather than interpolation; a null path, as with any C# string
    /// concatenation, leaves only the label.
    /// </summary>
    public static string ParamPath(string path) =>
        P("參數路徑：" + path, "Parameter path: " + path, "パラメータパス：" + path);

    /// <summary>
    /// HideMarkers and ShowMarkers are a pair of menu labels; the caller shows whichever matches
    /// the current marker visibility.
    /// </summary>
    public static string HideMarkers => P("隱藏地圖診斷紅圈標記", "Hide the red diagnostic circles on the map", "地図上の診断マーカー（赤丸）を非表示");

    public static string ShowMarkers => P("顯示地圖診斷紅圈標記", "Show the red diagnostic circles on the map", "地図上の診断マーカー（赤丸）を表示");

    // ─────────────────────────── 地圖焦點狀態列 ───────────────────────────

    public static string FocusStatus(bool isError, string title, string detail) => isError
        ? P($"拓樸錯誤：{title}（{detail}）", $"Topology error: {title} ({detail})", $"トポロジーエラー：{title}（{detail}）")
        : P($"拓樸警告：{title}（{detail}）", $"Topology warning: {title} ({detail})", $"トポロジー警告：{title}（{detail}）");

    // ─────────────────────────── 診斷項目 title / detail ───────────────────────────
    // 診斷項目同時出現於拓樸診斷下拉選單與地圖焦點狀態列，
    // 故集中於此以保持與選單一致。

    public static string BuildingOutside(string name) =>
        P("建物 " + name + " 超出基地邊界", "Building " + name + " extends beyond the site boundary", "建物 " + name + " が敷地境界を越えています");

    /// <summary>
    /// maxDist is rounded to one decimal with the current culture's separator, so 2.46 prints as
    /// "2.5 m".
    /// </summary>
    public static string BuildingOutsideDetail(int corners, double maxDist) =>
        P($"共 {corners} 個角點位於基地範圍外（最遠偏離 {maxDist:0.0} m）",
          $"{corners} corner points lie outside the site (up to {maxDist:0.0} m away)",
          $"角点 {corners} 個が敷地範囲外にあります（最大 {maxDist:0.0} m の逸脱）");

    /// <summary>
    /// The symbol is ≤, so a rim equal to the invert is also reported under this title.
    /// </summary>
    public static string RimBelowInvert(string id) =>
        P("節點 " + id + " 蓋頂高程 ≤ 管底高程", "Node " + id + ": rim elevation ≤ invert elevation", "節点 " + id + " の天端高 ≤ 管底高");

    /// <summary>
    /// Both elevations get two decimals, so rim 12.3 and invert 12.3 print as "rim = 12.30 m ≤
    /// invert = 12.30 m".
    /// </summary>
    public static string RimBelowInvertDetail(double rim, double invert) =>
        P($"蓋頂 rim = {rim:0.00} m ≤ 管底 invert = {invert:0.00} m", $"rim = {rim:0.00} m ≤ invert = {invert:0.00} m", $"天端 rim = {rim:0.00} m ≤ 管底 invert = {invert:0.00} m");

    public static string BadDepth(string id) =>
        P("節點 " + id + " 有效深度異常", "Node " + id + ": invalid depth", "節点 " + id + " の有効深さが異常です");

    /// <summary>
    /// The text states the rule depth &gt; 0, so a depth of exactly 0.00 is shown here as invalid.
    /// </summary>
    public static string BadDepthDetail(double depth) =>
        P($"人孔／蓄水節點 depth_m = {depth:0.00} m（須 > 0）", $"Manhole/storage node depth_m = {depth:0.00} m (must be > 0)", $"マンホール・貯留節点の depth_m = {depth:0.00} m（> 0 が必要）");

    public static string NodeOutside(string id) =>
        P("節點 " + id + " 超出基地範圍", "Node " + id + " is outside the site", "節点 " + id + " が敷地範囲外にあります");

    /// <summary>
    /// Besides the one-decimal distance, the text tells the user to set kind to outfall when the
    /// node is meant to discharge outside the site.
    /// </summary>
    public static string NodeOutsideDetail(double dist) =>
        P($"位於基地多邊形外約 {dist:0.0} m（若為聯外放流點請將 kind 設為 outfall）",
          $"About {dist:0.0} m outside the site polygon (if this is an external outfall, set kind to outfall)",
          $"敷地多角形の外側約 {dist:0.0} m にあります（外部への放流点であれば kind を outfall に設定してください）");

    public static string DitchNoDownstream(string id) =>
        P("側溝 " + id + " 下游節點不存在", "Roadside gutter " + id + ": the downstream node does not exist", "側溝 " + id + " の下流節点が存在しません");

    /// <summary>
    /// The id is wrapped in literal quotes so that surrounding spaces in a bad reference stay
    /// visible.
    /// </summary>
    public static string DitchNoDownstreamDetail(string to) =>
        P("to = \"" + to + "\" 找不到對應之排水節點", "to = \"" + to + "\" does not match any drainage node", "to = \"" + to + "\" に対応する排水節点が見つかりません");

    /// <summary>
    /// MissingBoth, MissingFrom and MissingTo cover the three ways a link's endpoints can fail to
    /// resolve, and the caller picks one per case.
    /// </summary>
    public static string MissingBoth(string from, string to) =>
        P($"起點 \"{from}\" 與終點 \"{to}\" 皆不存在", $"Neither the start \"{from}\" nor the end \"{to}\" exists", $"始点 \"{from}\" と終点 \"{to}\" のどちらも存在しません");

    public static string MissingFrom(string from) =>
        P("起點 from = \"" + from + "\" 不存在", "Start from = \"" + from + "\" does not exist", "始点 from = \"" + from + "\" が存在しません");

    public static string MissingTo(string to) =>
        P("終點 to = \"" + to + "\" 不存在", "End to = \"" + to + "\" does not exist", "終点 to = \"" + to + "\" が存在しません");

    /// <summary>
    /// group is inserted as given and is not translated, so the caller's group label appears the
    /// same in all three languages.
    /// </summary>
    public static string LinkDangling(string group, string id) =>
        P(group + " " + id + " 斷頭引用", group + " " + id + ": dangling reference", group + " " + id + " の参照切れ");

    /// <summary>
    /// Pairs with SelfLoopDetail, which names the single node used as both start and end.
    /// </summary>
    public static string LinkSelfLoop(string group, string id) =>
        P(group + " " + id + " 起訖自迴圈", group + " " + id + ": start and end are the same node", group + " " + id + " の始点と終点が同一（自己ループ）");

    public static string SelfLoopDetail(string from) =>
        P("起點與終點同為 \"" + from + "\"", "Start and end are both \"" + from + "\"", "始点と終点がともに \"" + from + "\" です");

    /// <summary>
    /// The arrow follows the from → to order that the caller passes, which is the direction the
    /// conduit is drawn.
    /// </summary>
    public static string AdverseSlope(string id, string from, string to) =>
        P($"管渠 {id} 逆坡（{from} → {to}）", $"Conduit {id} has an adverse slope ({from} → {to})", $"管渠 {id} が逆勾配（{from} → {to}）");

    /// <summary>
    /// dz is printed as passed and is not computed here; AdverseSlopeDetail(10.2, 10.5, 0.3) gives
    /// "Upstream invert 10.20 m &lt; downstream invert 10.50 m (reverse drop 0.30 m)".
    /// </summary>
    public static string AdverseSlopeDetail(double zIn, double zOut, double dz) =>
        P($"上游管底 {zIn:0.00} m < 下游管底 {zOut:0.00} m（逆差 {dz:0.00} m）", $"Upstream invert {zIn:0.00} m < downstream invert {zOut:0.00} m (reverse drop {dz:0.00} m)", $"上流管底 {zIn:0.00} m < 下流管底 {zOut:0.00} m（逆落差 {dz:0.00} m）");

    public static string ZeroSlope(string id) =>
        P("管渠 " + id + " 零坡度（平坡）", "Conduit " + id + " has zero slope (flat)", "管渠 " + id + " が勾配ゼロ（水平）");

    /// <summary>
    /// Takes a single elevation because the case only arises when both inverts are equal.
    /// </summary>
    public static string ZeroSlopeDetail(double z) =>
        P($"上下游管底同為 {z:0.00} m，建議保留最小重力泄水坡度", $"Upstream and downstream inverts are both {z:0.00} m; keeping at least the minimum gravity drainage slope is recommended", $"上下流の管底がともに {z:0.00} m です。最小の自然流下勾配を確保することを推奨します");

    public static string IsolatedNode(string id) =>
        P("孤立節點 " + id, "Isolated node " + id, "孤立節点 " + id);

    /// <summary>
    /// A property rather than a method because the detail has no values to fill in; it lists the
    /// four kinds of connection whose absence makes a node isolated.
    /// </summary>
    public static string IsolatedNodeDetail =>
        P("未連接任何管渠、調節設施、側溝或建物屋頂排水管",
          "Not connected to any conduit, regulator, roadside gutter or building roof drain",
          "管渠・調節施設・側溝・建物の屋根排水管のいずれにも接続されていません");

    /// <summary>
    /// The leading space lets this be appended directly after a node list, for example "N1, N2" +
    /// MoreNodes(5) gives "N1, N2 and others (5 nodes)".
    /// </summary>
    public static string MoreNodes(int count) =>
        P($" 等 {count} 節點", $" and others ({count} nodes)", $" など計 {count} 節点");

    /// <summary>
    /// id names the subnetwork by one of its nodes, and the full member list goes into
    /// NoOutfallDetail.
    /// </summary>
    public static string NoOutfall(string id) =>
        P("封閉子網無放流口（" + id + " 子網）", "Closed subnetwork without an outfall (" + id + " subnetwork)", "放流口のない閉じたサブネットワーク（" + id + " サブネットワーク）");

    /// <summary>
    /// members is placed inside brackets as given, for example a list the caller joined with
    /// ListSep; the text names the three node kinds that count as an outlet.
    /// </summary>
    public static string NoOutfallDetail(string members) =>
        P("連通子網 [" + members + "] 未包含任何 outfall／outfall_stage／surface 出口節點",
          "The connected subnetwork [" + members + "] contains no outfall / outfall_stage / surface outlet node",
          "連結サブネットワーク [" + members + "] に outfall／outfall_stage／surface の出口節点がありません");
}
