/*
 * Supplies the visible text for the canvas ruler overlay, the slope and section readouts, the mini
 * terrain profile, the sewer and road live status boards, the in-place edit pop-up and the ruler
 * and profile-lock toolbar items. Each member builds Chinese, English and Japanese variants and
 * passes them to P, which defers to UiI18n.Pick to return one. Numbers are formatted inside every
 * variant, so the three strings of a member must keep matching format specifiers. Several members
 * return fragments that start with their own separator, so they can be spliced into another
 * member's string parameter.
 */
namespace HydroStudio;

/// <summary>
/// Localized copy for the on-canvas ruler overlay (plan/profile tracking, signal board, mini profile).
/// </summary>
internal static class CanvasRulerText
{
    /// <summary>
    /// Every call in this class passes Chinese, English and Japanese in that order. Swapping two
    /// arguments fails silently: it shows the wrong language rather than raising an error.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---------------------------------------------------------------------
    // Plan (X–Y) ruler text
    // ---------------------------------------------------------------------

    public static string PlanStartPrompt =>
        P("請於地圖點擊起點開始量測",
          "Click a start point on the map to begin measuring",
          "地図上で始点をクリックして計測を開始してください");

    /// <summary>
    /// Returns a suffix, not a sentence. Each variant starts with its own comma (full-width in
    /// Chinese, ideographic in Japanese), so it fits straight after a coordinate pair, such as
    /// PlanStartPoint's elevationText slot. For example, z = 12.3 gives ", elevation 12.30 m".
    /// </summary>
    public static string PlanStartElevation(double z) =>
        P($"，高程 {z:0.00} m",
          $", elevation {z:0.00} m",
          $"、標高 {z:0.00} m");

    /// <summary>
    /// elevationText goes in verbatim right after the closing parenthesis with no space, so
    /// whatever is passed must carry its own leading separator.
    /// </summary>
    public static string PlanStartPoint(double x, double y, string elevationText) =>
        P($"起點 ({x:0.00}, {y:0.00}){elevationText} — 移動游標或點擊下一點",
          $"Start ({x:0.00}, {y:0.00}){elevationText} — move the cursor or click the next point",
          $"始点 ({x:0.00}, {y:0.00}){elevationText} — カーソルを動かすか次の点をクリック");

    /// <summary>
    /// N1 and N2 use the current culture's group and decimal separators, so 12345.67 m² shows as
    /// 12,345.7 under an English culture. The hectare figure uses a fixed four-decimal pattern with
    /// no grouping. Area, hectares and perimeter are separate inputs, and nothing here converts one
    /// into another.
    /// </summary>
    public static string PlanArea(double areaM2, double areaHa, double perimeterM, double azimuthDeg) =>
        P($"面積 {areaM2:N1} m²（{areaHa:0.0000} ha）｜周長 {perimeterM:N2} m｜末段方位角 {azimuthDeg:0.0}°",
          $"Area {areaM2:N1} m² ({areaHa:0.0000} ha)｜perimeter {perimeterM:N2} m｜last bearing {azimuthDeg:0.0}°",
          $"面積 {areaM2:N1} m²（{areaHa:0.0000} ha）｜周長 {perimeterM:N2} m｜最終区間の方位角 {azimuthDeg:0.0}°");

    public static string PlanSegment(double distanceM, double azimuthDeg) =>
        P($"水平距 {distanceM:N2} m｜方位角 {azimuthDeg:0.0}°",
          $"Horizontal distance {distanceM:N2} m｜bearing {azimuthDeg:0.0}°",
          $"水平距離 {distanceM:N2} m｜方位角 {azimuthDeg:0.0}°");

    /// <summary>
    /// The section format +0.00;-0.00;0.00 forces an explicit sign: 2.5 gives +2.50, -1.2 gives
    /// -1.20 and 0 gives 0.00. The leading bar makes the result a fragment that continues another
    /// line, such as a segment readout.
    /// </summary>
    public static string PlanAlongSlope(double pct) =>
        P($"｜沿線坡度 {pct:+0.00;-0.00;0.00}%",
          $"｜grade along line {pct:+0.00;-0.00;0.00}%",
          $"｜線沿いの勾配 {pct:+0.00;-0.00;0.00}%");

    /// <summary>
    /// Total length and last-segment length are independent inputs; the text does not check that
    /// lastM fits within totalM.
    /// </summary>
    public static string PlanPolyline(double totalM, double lastM, double azimuthDeg) =>
        P($"折線總長 {totalM:N2} m（末段 {lastM:N2} m，方位角 {azimuthDeg:0.0}°）",
          $"Polyline length {totalM:N2} m (last segment {lastM:N2} m, bearing {azimuthDeg:0.0}°)",
          $"折れ線全長 {totalM:N2} m（最終区間 {lastM:N2} m、方位角 {azimuthDeg:0.0}°）");

    // ---------------------------------------------------------------------
    // Slope (line XX' section) ruler text
    // ---------------------------------------------------------------------

    /// <summary>▣ Slope: a perfectly horizontal run (dx &gt; 0, dz ≈ 0).</summary>
    public static string SlopeFlat =>
        P("0.00%（水平）",
          "0.00% (level)",
          "0.00%（勾配なし）");

    /// <summary>▣ Slope: a perfectly vertical pick with zero horizontal run.</summary>
    public static string SlopeVertical =>
        P("∞%（1 : 0.00 鉛直）",
          "∞% (1 : 0.00 vertical)",
          "∞%（1 : 0.00 鉛直方向）");

    /// <summary>
    /// Reads the same 0.00% as SlopeFlat but adds the 1 : ∞ ratio notation, matching the
    /// percent-plus-ratio shape that SlopeDual produces.
    /// </summary>
    public static string SlopeLevel =>
        P("0.00%（1 : ∞ 水平）",
          "0.00% (1 : ∞ level)",
          "0.00%（1 : ∞ 水平方向）");

    /// <summary>Two-decimal percent, e.g. <c>+3.13%（1 : 32.00）</c>.</summary>
    public static string SlopeDual(string sign, double pctAbs, double ratioN) =>
        P($"{sign}{pctAbs:0.00}%（1 : {ratioN:0.00}）",
          $"{sign}{pctAbs:0.00}% (1 : {ratioN:0.00})",
          $"{sign}{pctAbs:0.00}%（1 : {ratioN:0.00}）");

    /// <summary>
    /// dual goes in verbatim after the grade label, so it can be a SlopeDual result or one of the
    /// fixed SlopeFlat, SlopeVertical or SlopeLevel strings. ΔX gets no forced plus sign while ΔZ
    /// always shows one: dx 32 and dz -1 give "ΔX = 32.00 m｜ΔZ = -1.00 m".
    /// </summary>
    public static string SectionRulerSummary(double dx, double dz, double slopeLength, string dual)
        => P(
            $"ΔX = {dx:0.00} m｜ΔZ = {dz:+0.00;-0.00;0.00} m｜斜距 L = {slopeLength:0.00} m｜坡度 {dual}",
            $"ΔX = {dx:0.00} m｜ΔZ = {dz:+0.00;-0.00;0.00} m｜slope length L = {slopeLength:0.00} m｜grade {dual}",
            $"ΔX = {dx:0.00} m｜ΔZ = {dz:+0.00;-0.00;0.00} m｜斜距離 L = {slopeLength:0.00} m｜勾配 {dual}");

    // ---------------------------------------------------------------------
    // Mini profile (DEM) pop-up text
    // ---------------------------------------------------------------------

    public static string MiniProfileTitle(double totalM, double reliefM)
        => P(
            $"⛰ 沿線地形高程快覽（總長 {totalM:0.0} m｜高差 {reliefM:0.00} m）",
            $"⛰ Terrain profile along the line (length {totalM:0.0} m｜relief {reliefM:0.00} m)",
            $"⛰ 線沿いの地形断面（全長 {totalM:0.0} m｜高低差 {reliefM:0.00} m）");

    /// <summary>
    /// Both elevations use two decimals with no forced sign, so a lower end simply reads as a
    /// smaller number.
    /// </summary>
    public static string MiniProfileFoot(double startElev, double endElev)
        => P(
            $"起 {startElev:0.00} m → 迄 {endElev:0.00} m",
            $"From {startElev:0.00} m → to {endElev:0.00} m",
            $"始点 {startElev:0.00} m → 終点 {endElev:0.00} m");

    /// <summary>
    /// Begins with a bar and forces a sign, so it reads as a continuation of a line such as
    /// MiniProfileFoot's: 1.5 gives "｜avg. grade +1.50%".
    /// </summary>
    public static string MiniProfileAvgSlope(double pct)
        => P(
            $"｜平均坡度 {pct:+0.00;-0.00;0.00}%",
            $"｜avg. grade {pct:+0.00;-0.00;0.00}%",
            $"｜平均勾配 {pct:+0.00;-0.00;0.00}%");

    // ---------------------------------------------------------------------
    // Rich signal board: 📏 and 🚨 header rows
    // ---------------------------------------------------------------------

    public static string RulerLine1(double dx, double dz)
        => P(
            $"📏 水平距 ΔX = {dx:0.00} m ｜ 高程差 ΔZ = {dz:+0.00;-0.00;0.00} m",
            $"📏 Horizontal ΔX = {dx:0.00} m ｜ elevation ΔZ = {dz:+0.00;-0.00;0.00} m",
            $"📏 水平距離 ΔX = {dx:0.00} m ｜ 高低差 ΔZ = {dz:+0.00;-0.00;0.00} m");

    /// <summary>
    /// Second header row of the signal board. dual takes the same ready-formatted slope text as in
    /// SectionRulerSummary.
    /// </summary>
    public static string RulerLine2(double slopeLength, string dual)
        => P(
            $"斜距 L = {slopeLength:0.00} m ｜ 坡度 {dual}",
            $"Slope length L = {slopeLength:0.00} m ｜ grade {dual}",
            $"斜距離 L = {slopeLength:0.00} m ｜ 勾配 {dual}");

    /// <summary>
    /// The denominator 3 is literal text and pulseNo is not checked, so a value of 4 would print
    /// "4/3". Keeping pulseNo from 1 to 3 is up to the caller.
    /// </summary>
    public static string PulseLabel(string label, int pulseNo)
        => P(
            $"🚨 {label}（脈衝 {pulseNo}/3）",
            $"🚨 {label} (pulse {pulseNo}/3)",
            $"🚨 {label}（パルス {pulseNo}/3）");

    // ---------------------------------------------------------------------
    // Sewer (Manning) live signal text
    // ---------------------------------------------------------------------

    public static string SewerAdverse =>
        P("🔴 警示：發生逆坡倒灌！",
          "🔴 Warning: adverse slope (backflow)!",
          "🔴 警告：逆勾配による逆流が発生しています！");

    /// <summary>
    /// utility is placed inside full-width parentheses in Chinese and Japanese and ASCII ones in
    /// English, with no trimming or escaping.
    /// </summary>
    public static string SewerCollision(string utility) =>
        P($"🔴 警示：碰撞橫越管線（{utility}）！",
          $"🔴 Warning: collides with a crossing utility ({utility})!",
          $"🔴 警告：横断埋設管と衝突しています（{utility}）！");

    /// <summary>
    /// The 0.60 m limit exists only as literal text in all three variants, as does
    /// SewerCoverShallow's 1.0 m. Changing a design limit means editing each language string by
    /// hand.
    /// </summary>
    public static string SewerCoverSevere =>
        P("🔴 警示：最小覆土不足（< 0.60 m）！",
          "🔴 Warning: insufficient minimum cover (< 0.60 m)!",
          "🔴 警告：最小土被りが不足しています（< 0.60 m）！");

    public static string SewerVelocityBad =>
        P("🔴 警示：滿管流速超出容許範圍！",
          "🔴 Warning: full-pipe velocity outside the allowable range!",
          "🔴 警告：満流流速が許容範囲外です！");

    /// <summary>
    /// clearanceM is nullable. Interpolating a null gives an empty string, which leaves only " m"
    /// inside the parentheses. A value of 0.4 gives "(0.40 m)".
    /// </summary>
    public static string SewerTight(string utility, double? clearanceM)
        => P(
            $"🟡 注意：與 {utility} 淨距偏小（{clearanceM:0.00} m）",
            $"🟡 Caution: small clearance to {utility} ({clearanceM:0.00} m)",
            $"🟡 注意：{utility} との離隔が小さい（{clearanceM:0.00} m）");

    public static string SewerCoverShallow(double coverM)
        => P(
            $"🟡 注意：覆土偏淺（{coverM:0.00} m < 1.0 m）",
            $"🟡 Caution: shallow cover ({coverM:0.00} m < 1.0 m)",
            $"🟡 注意：土被りが浅い（{coverM:0.00} m < 1.0 m）");

    public static string SewerVelocityWarn =>
        P("🟡 注意：流速接近設計上下限",
          "🟡 Caution: velocity close to the design limits",
          "🟡 注意：流速が設計上下限に近い");

    public static string SewerOk =>
        P("🟢 合規：順坡、流速、覆土與管線淨距均符合規範",
          "🟢 Compliant: positive slope, velocity, cover and utility clearance all meet the code",
          "🟢 適合：順勾配・流速・土被り・管路離隔がすべて基準を満たしています");

    /// <summary>
    /// The grade uses 0.00 with no forced plus sign, unlike the road grade fragments, so 1.5 shows
    /// as 1.50% and only negative grades carry a sign. SewerDownstream follows the same pattern.
    /// </summary>
    public static string SewerUpstream(double gradePct, double velocity)
        => P(
            $"前段坡度 {gradePct:0.00}%（V滿={velocity:0.00} m/s）",
            $"Upstream grade {gradePct:0.00}% (V full={velocity:0.00} m/s)",
            $"上流側勾配 {gradePct:0.00}%（V満流={velocity:0.00} m/s）");

    public static string SewerStartManhole =>
        P("起點人孔",
          "Start manhole",
          "起点マンホール");

    public static string SewerDownstream(double gradePct, double velocity)
        => P(
            $"後段坡度 {gradePct:0.00}%（V滿={velocity:0.00} m/s）",
            $"Downstream grade {gradePct:0.00}% (V full={velocity:0.00} m/s)",
            $"下流側勾配 {gradePct:0.00}%（V満流={velocity:0.00} m/s）");

    public static string SewerOutfall =>
        P("末端出水口",
          "Outfall",
          "末端吐口");

    /// <summary>
    /// A signed fragment with a leading bar that fits SewerCover's clearanceText slot. A negative
    /// clearance prints with a minus: -0.15 gives "-0.15 m".
    /// </summary>
    public static string SewerClearance(double clearanceM, string utility)
        => P(
            $"｜管線淨距 {clearanceM:+0.00;-0.00;0.00} m（{utility}）",
            $"｜utility clearance {clearanceM:+0.00;-0.00;0.00} m ({utility})",
            $"｜管路離隔 {clearanceM:+0.00;-0.00;0.00} m（{utility}）");

    /// <summary>
    /// Also starts with a bar, so it fits the same clearanceText slot as SewerClearance.
    /// </summary>
    public static string SewerNoCrossing =>
        P("｜橫越管線：無衝突",
          "｜crossing utilities: no conflict",
          "｜横断管路：干渉なし");

    /// <summary>
    /// Chinese and Japanese separate the tag from the bracket with U+3000, an ideographic space;
    /// English uses two ASCII spaces for a similar visual gap.
    /// </summary>
    public static string SewerStatus(string tag, string node, double elevation)
        => P(
            $"{tag}\u3000[{node} 管底 EL. {elevation:0.00} m]",
            $"{tag}  [{node} invert EL. {elevation:0.00} m]",
            $"{tag}\u3000[{node} 管底高 EL. {elevation:0.00} m]");

    /// <summary>
    /// clearanceText is joined directly after the unit with no separator, so it must supply its own
    /// leading bar.
    /// </summary>
    public static string SewerCover(double coverM, string clearanceText)
        => P(
            $"最小覆土厚 {coverM:0.00} m{clearanceText}",
            $"Min. cover {coverM:0.00} m{clearanceText}",
            $"最小土被り {coverM:0.00} m{clearanceText}");

    public static string InvalidNode =>
        P("無效節點", "Invalid node", "無効な節点");

    // ---------------------------------------------------------------------
    // Road engineering live signal text
    // ---------------------------------------------------------------------

    public static string RoadRed =>
        P("🔴 警示：道路縱坡超過 12% 上限！",
          "🔴 Warning: road grade exceeds the 12% limit!",
          "🔴 警告：道路縦断勾配が上限 12% を超えています！");

    /// <summary>
    /// The 8% here and the 12% in RoadRed appear only as text; no comparison against them is made
    /// in this class.
    /// </summary>
    public static string RoadYellow =>
        P("🟡 注意：道路縱坡超過 8%，建議檢核視距",
          "🟡 Caution: road grade exceeds 8%; check the sight distance",
          "🟡 注意：道路縦断勾配が 8% を超えています。視距の照査を推奨します");

    public static string RoadGreen =>
        P("🟢 合規：道路縱坡平順符合規範",
          "🟢 Compliant: the road grade is smooth and meets the code",
          "🟢 適合：道路縦断勾配は滑らかで基準を満たしています");

    /// <summary>
    /// A forced-sign fragment for the incoming side of RoadGrades: 3 gives "Incoming grade +3.00%"
    /// and 0 gives "Incoming grade 0.00%".
    /// </summary>
    public static string RoadIncoming(double pct)
        => P(
            $"前坡 {pct:+0.00;-0.00;0.00}%",
            $"Incoming grade {pct:+0.00;-0.00;0.00}%",
            $"前勾配 {pct:+0.00;-0.00;0.00}%");

    public static string RoadStart =>
        P("起點", "Start", "起点");

    public static string RoadOutgoing(double pct)
        => P(
            $"後坡 {pct:+0.00;-0.00;0.00}%",
            $"Outgoing grade {pct:+0.00;-0.00;0.00}%",
            $"後勾配 {pct:+0.00;-0.00;0.00}%");

    public static string RoadEnd =>
        P("終點", "End", "終点");

    /// <summary>
    /// Adds a literal plus before the value, so 1.2 reads "Fill +1.20 m". RoadCut below adds no
    /// sign and prints its value exactly as formatted.
    /// </summary>
    public static string RoadFill(double m)
        => P($"填高 +{m:0.00} m", $"Fill +{m:0.00} m", $"盛土高 +{m:0.00} m");

    public static string RoadCut(double m)
        => P($"挖深 {m:0.00} m", $"Cut {m:0.00} m", $"切土深 {m:0.00} m");

    /// <summary>
    /// Uses the same spacing split as SewerStatus: U+3000 in Chinese and Japanese, two ASCII spaces
    /// in English.
    /// </summary>
    public static string RoadStatus(string badge, string node, double elevation)
        => P(
            $"{badge}\u3000[{node} 設計高程 EL. {elevation:0.00} m]",
            $"{badge}  [{node} design EL. {elevation:0.00} m]",
            $"{badge}\u3000[{node} 計画高 EL. {elevation:0.00} m]");

    /// <summary>
    /// incoming and outgoing are prebuilt strings, for example RoadIncoming or RoadStart on the
    /// left and RoadOutgoing or RoadEnd on the right. maxPct has no forced sign.
    /// </summary>
    public static string RoadGrades(string incoming, string outgoing, double maxPct)
        => P(
            $"{incoming} ｜ {outgoing} ｜ 最大縱坡 {maxPct:0.00}%",
            $"{incoming} ｜ {outgoing} ｜ max. grade {maxPct:0.00}%",
            $"{incoming} ｜ {outgoing} ｜ 最大縦断勾配 {maxPct:0.00}%");

    /// <summary>
    /// Uses plain concatenation because cutFill arrives already formatted, for example as a
    /// RoadFill or RoadCut result.
    /// </summary>
    public static string RoadCutFill(string cutFill)
        => P("與原地面高差：" + cutFill,
             "Difference from existing ground: " + cutFill,
             "現況地盤との高低差：" + cutFill);

    // ---------------------------------------------------------------------
    // Editable field pop-up (「原地改值」視窗)
    // ---------------------------------------------------------------------

    public static string PopupConfirm =>
        P("確認", "OK", "確定");

    /// <summary>
    /// The 0.## format drops trailing zeros, so a current value of 2.5 shows "2.5+0.3" and 3.0
    /// shows "3+0.3". U+FE0F after the pencil requests emoji-style rendering.
    /// </summary>
    public static string PopupTitle(string label, double current)
        => P(
            $"✏\uFE0F 原地改值：{label}（支援算式如 {current:0.##}+0.3）",
            $"✏\uFE0F Edit in place: {label} (expressions allowed, e.g. {current:0.##}+0.3)",
            $"✏\uFE0F その場で変更：{label}（{current:0.##}+0.3 のような式も使えます）");

    public static string PopupMustBePositive =>
        P("⚠ 結構尺寸須大於 0",
          "⚠ Structural dimensions must be greater than 0",
          "⚠ 構造寸法は 0 より大きくしてください");

    /// <summary>
    /// Chinese and Japanese begin with a full-width parenthesis and English begins with a space, so
    /// each variant can be appended directly to preceding text.
    /// </summary>
    public static string PopupEnterToApply =>
        P("（按 Enter 套用重算）",
          " (press Enter to apply and recalculate)",
          "（Enter で適用・再計算）");

    // ---------------------------------------------------------------------
    // Toolbar / mode toggle chrome
    // ---------------------------------------------------------------------

    public static string RulerToggle =>
        P("📏 量尺探針 (R)", "📏 Ruler (R)", "📏 計測ツール (R)");

    /// <summary>
    /// modeHint is concatenated after the dash and is not localized here, so it must already be in
    /// the active language.
    /// </summary>
    public static string RulerToggleTip(string modeHint)
        => P("啟動／關閉隨手螢幕量尺探針（單鍵快捷鍵 R）— " + modeHint,
             "Turn the on-screen ruler on or off (shortcut R) — " + modeHint,
             "画面上の計測ツールをオン／オフ（ショートカット R）— " + modeHint);

    /// <summary>
    /// ProfileLockOff holds the locked wording and ProfileLockOn the unlocked, dragging wording;
    /// choose between them by whether grade dragging is enabled.
    /// </summary>
    public static string ProfileLockOff =>
        P("🔒 縱斷面編修鎖（點擊解鎖拖拉調坡）",
          "🔒 Profile locked (click to unlock grade dragging)",
          "🔒 縦断編集ロック（クリックで解除してドラッグ調整）");

    public static string ProfileLockOn =>
        P("🔓 拖拉調坡編修中（上下拖曳節點）",
          "🔓 Editing grades (drag nodes up/down)",
          "🔓 勾配編集中（節点を上下にドラッグ）");

    public static string ProfileLockTip =>
        P("開啟後可直接上下拖曳人孔管底節點或道路變坡點高程，即時檢視坡度、滿管流速、最小覆土與橫越管線紅綠燈",
          "When on, drag manhole invert nodes or road PVI elevations up and down to see grade, full-pipe velocity, minimum cover and crossing-utility status live",
          "オンにするとマンホール管底の節点や道路の勾配変化点の標高を上下にドラッグでき、勾配・満流流速・最小土被り・横断管路の判定をリアルタイムで確認できます");

    public static string CursorReadoutIdle =>
        P("⌖ 游標座標：移入畫布即時顯示",
          "⌖ Cursor coordinates: move over the canvas",
          "⌖ カーソル座標：キャンバス上で表示");
}
