/*
 * Supplies the localized display text for the section views: the slope section with its slices and
 * trial slip surfaces, retaining walls, check dams, gabions, reinforced-soil walls, borehole
 * profiles, culverts, tanks, channels and detention ponds, plus drag tips, geometry warnings and
 * legend entries. Every member hands a Chinese, English and Japanese variant to the private P,
 * which forwards all three to UiI18n.Pick, so the choice of variant is made there and not here.
 * The class holds no state: properties are expression-bodied and rebuild their text on every read,
 * and methods interpolate their arguments into all three variants before the pick. Many outputs
 * are fragments meant to be joined by callers, such as prefixes, suffixes and pass or fail phrases
 * that feed larger summary lines.
 */
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// 剖面視圖文字輔助：集中 zh/en/ja 字串與參數化訊息。
/// </summary>
internal static class SectionViewText
{
    /// <summary>
    /// All public members go through this helper with the variants in Chinese, English, Japanese
    /// order. Since all three are plain strings, swapping two arguments still compiles and simply
    /// shows the wrong text. C# evaluates arguments before the call, so all three interpolated
    /// strings are built on every call even though Pick returns only one of them.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// Expression-bodied, so nothing is cached: each read calls P again and returns whatever Pick
    /// yields at that moment, and later reads can differ from earlier ones.
    /// </summary>
    public static string LineGround => P("地表", "Ground", "地表面");

    public static string LineWater => P("地下水位", "Groundwater", "地下水位線");

    /// <summary>
    /// The name is embedded as given in each variant: corner brackets in Chinese, straight double
    /// quotes in English, a colon in Japanese. A null name interpolates as an empty string, which
    /// leaves empty quotes or brackets.
    /// </summary>
    public static string LayerNamed(string name) => P($"地層「{name}」", $"Layer \"{name}\"", $"地層：{name}");

    /// <summary>
    /// Counterpart of LayerNamed for unnamed layers. The number is printed exactly as passed, so
    /// the caller decides whether numbering starts at 0 or 1; Japanese phrases it as an ordinal.
    /// </summary>
    public static string LayerNo(int no) => P($"地層 {no}", $"Layer {no}", $"第 {no} 層");

    /// <summary>
    /// label is joined straight onto the text with no space in Chinese, so it should already be
    /// complete, for example the output of LineGround or LayerNamed. The 0.## format keeps at most
    /// two decimals and drops trailing zeros: x = 12.5 and prevX = 12.504 both print as 12.5,
    /// giving "x=12.5 ≤ previous point 12.5". Decimal separators follow the thread's current
    /// culture, whichever language variant Pick returns.
    /// </summary>
    public static string GeoWarnNotIncreasing(string label, int no, double x, double prevX) =>
        P($"{label}第 {no} 點 x={x:0.##} ≤ 前點 {prevX:0.##}", $"{label} point {no}: x={x:0.##} ≤ previous point {prevX:0.##}",
            $"{label}の第 {no} 点 x={x:0.##} ≤ 前の点 {prevX:0.##}");

    /// <summary>
    /// Only the label is variable; any comparison against the ground line happens before this text
    /// is requested.
    /// </summary>
    public static string GeoWarnLayerAboveGround(string label) =>
        P($"{label}底面高於地表", $"{label} bottom is above the ground surface", $"{label}の下面が地表面より高くなっています");

    /// <summary>
    /// Same pattern as GeoWarnLayerAboveGround, with label placed first in every language.
    /// </summary>
    public static string GeoWarnLayerCrossesUpper(string label) =>
        P($"{label}底面與上層交叉", $"{label} bottom crosses the layer above", $"{label}の下面が上位層と交差しています");

    /// <summary>
    /// Maps the four known support keys to display names. Matching is exact and case-sensitive, so
    /// a key in any other spelling falls through to the discard arm and is shown untranslated. A
    /// null kind also lands in the discard arm and is returned as null.
    /// </summary>
    public static string SupportKind(string kind) => kind switch
    {
        "anchor" => P("地錨", "Ground anchor", "グラウンドアンカー"),
        "nail" => P("土釘", "Soil nail", "補強土ネイル"),
        "geogrid" => P("加勁材", "Geogrid", "補強材"),
        "pile" => P("抗滑樁", "Stabilizing pile", "抑止杭"),
        _ => kind
    };

    /// <summary>
    /// The keys are the Chinese method names themselves, so the Chinese variant just echoes the
    /// key. Any string that does not match one of the three character for character is returned as
    /// is, without translation.
    /// </summary>
    public static string SlipKind(string kind) => kind switch
    {
        "圓弧格網搜尋" => P("圓弧格網搜尋", "Circular grid search", "円弧格子探索"),
        "非圓弧最佳化" => P("非圓弧最佳化", "Non-circular optimization", "非円弧最適化"),
        "軟弱層塊體搜尋" => P("軟弱層塊體搜尋", "Weak-layer block search", "弱層ブロック探索"),
        _ => kind
    };

    /// <summary>
    /// Builds the tooltip shown while dragging one wall dimension: the dimension label comes from
    /// key and the value follows in metres.
    /// </summary>
    public static string WallDragTip(string key, double value)
    {
        // Only three keys are distinguished; every other key, null included, is labelled as base
        // thickness. The height key maps to the bare symbol H in all three languages instead of a
        // translated word.
        var name = key switch
        {
            "height_m" => "H", "toe_m" => P("趾", "Toe", "つま先"), "heel_m" => P("踵", "Heel", "かかと"),
            _ => P("底版厚", "Base thickness", "底版厚")
        };
        // The value always has two decimals, so dragging height to 3.456 shows "H = 3.46 m
        // (release to write parameter)" and 3 shows "H = 3.00 m".
        return P($"{name} = {value:0.00} m（放開寫入參數）", $"{name} = {value:0.00} m (release to write parameter)",
            $"{name} = {value:0.00} m（離すとパラメータに書き込みます）");
    }

    /// <summary>
    /// Fixed help line listing the editing gestures; the separators are full-width vertical bars in
    /// every language.
    /// </summary>
    public static string EditGeometryTip =>
        P("✏️ 編輯幾何：拖曳方塊改折點｜雙擊線段插點｜右鍵刪點｜拖曳青色菱形改圓心搜尋框｜拖曳紫點改支撐",
            "✏️ Edit geometry: drag squares to move vertices｜double-click a line to insert｜right-click to delete｜drag cyan diamonds for the search box｜drag purple dots for supports",
            "✏️ 形状編集：四角をドラッグで頂点移動｜線分をダブルクリックで点挿入｜右クリックで点削除｜水色の菱形で中心探索範囲｜紫の点で補強材を移動");

    /// <summary>
    /// Chooses wording by kind: "ground" and "layer" are matched exactly, and every other value,
    /// null included, is treated as the groundwater line. layerNo is used only in the layer branch
    /// and ignored otherwise. Coordinates keep two decimals, so x 10 and z -2.5 print as "x 10.00,
    /// z -2.50 m".
    /// </summary>
    public static string DragVertex(string kind, int layerNo, int pointNo, double x, double z) => kind switch
    {
        "ground" => P($"拖曳地表第 {pointNo} 點：x {x:0.00}、z {z:0.00} m（放開寫入參數）",
            $"Dragging ground point {pointNo}: x {x:0.00}, z {z:0.00} m (release to write parameter)",
            $"地表面の第 {pointNo} 点をドラッグ中：x {x:0.00}、z {z:0.00} m（離すとパラメータに書き込みます）"),
        "layer" => P($"拖曳地層 {layerNo} 底面第 {pointNo} 點：x {x:0.00}、z {z:0.00} m（放開寫入參數）",
            $"Dragging layer {layerNo} bottom point {pointNo}: x {x:0.00}, z {z:0.00} m (release to write parameter)",
            $"地層 {layerNo} 下面の第 {pointNo} 点をドラッグ中：x {x:0.00}、z {z:0.00} m（離すとパラメータに書き込みます）"),
        _ => P($"拖曳地下水位第 {pointNo} 點：x {x:0.00}、z {z:0.00} m（放開寫入參數）",
            $"Dragging groundwater point {pointNo}: x {x:0.00}, z {z:0.00} m (release to write parameter)",
            $"地下水位の第 {pointNo} 点をドラッグ中：x {x:0.00}、z {z:0.00} m（離すとパラメータに書き込みます）")
    };

    /// <summary>
    /// The bounds are printed in the order passed; nothing here checks that x0 ≤ x1 or z0 ≤ z1, so
    /// a reversed box shows a descending range.
    /// </summary>
    public static string DragSearchBox(double x0, double x1, double z0, double z1) => P(
        $"拖曳圓心搜尋框：xc = {x0:0.00}～{x1:0.00} m，zc = {z0:0.00}～{z1:0.00} m（放開寫入參數）",
        $"Dragging the center search box: xc = {x0:0.00}–{x1:0.00} m, zc = {z0:0.00}–{z1:0.00} m (release to write parameter)",
        $"中心探索範囲をドラッグ中：xc = {x0:0.00}～{x1:0.00} m、zc = {z0:0.00}～{z1:0.00} m（離すとパラメータに書き込みます）");

    /// <summary>
    /// head picks the end named in the text: true gives head, false gives tail. name is inserted as
    /// given with no separator in Chinese.
    /// </summary>
    public static string DragSupport(string name, bool head, double x, double z) => P(
        $"拖曳{name}{(head ? "頭端" : "尾端")}：x {x:0.00}、z {z:0.00} m（放開寫入參數）",
        $"Dragging {name} {(head ? "head" : "tail")}: x {x:0.00}, z {z:0.00} m (release to write parameter)",
        $"{name}の{(head ? "頭部" : "先端")}をドラッグ中：x {x:0.00}、z {z:0.00} m（離すとパラメータに書き込みます）");

    /// <summary>
    /// The English form ends with a space while Chinese and Japanese rely on the closing full-width
    /// bracket, so callers can prepend it directly to the next text.
    /// </summary>
    public static string PinnedPrefix => P("【已鎖定】", "[Pinned] ", "【固定中】");

    /// <summary>
    /// The X values are nullable and a null interpolates as an empty string: xLeft null and xRight
    /// 3.2 gives "X left/right /3.2" in English. E values are plain doubles and are always printed.
    /// The leading full-width space (zh, ja) or two spaces (en) let the result be appended straight
    /// after another sentence.
    /// </summary>
    public static string SliceInterfaceForces(double el, double er, double? xLeft, double? xRight) => P(
        $"　E 左／右 {el:0.0}／{er:0.0}、X 左／右 {xLeft:0.0}／{xRight:0.0} kN/m",
        $"  E left/right {el:0.0}/{er:0.0}, X left/right {xLeft:0.0}/{xRight:0.0} kN/m",
        $"　E 左側／右側 {el:0.0}／{er:0.0}、X 左側／右側 {xLeft:0.0}／{xRight:0.0} kN/m");

    /// <summary>
    /// Alternative suffix for methods that do not solve interslice forces; it starts with the same
    /// leading spacing as SliceInterfaceForces so either can fill the same slot.
    /// </summary>
    public static string SliceNoInterfaceForces =>
        P("　（Bishop／Fellenius 不解層間力）", "  (Bishop/Fellenius: interslice forces not solved)",
            "　（Bishop／Fellenius 法は分割片間力を解きません）");

    /// <summary>
    /// Also begins with its own spacing; force is shown to one decimal in kN/m.
    /// </summary>
    public static string SliceSupport(double force) => P($"　支撐 {force:0.0} kN/m", $"  support {force:0.0} kN/m", $"　補強材 {force:0.0} kN/m");

    /// <summary>
    /// ex and sup are appended with no separator, so each must be empty or carry its own leading
    /// spacing, as the Slice* suffix strings in this class do. Positions use two decimals and
    /// forces one: xl 4, xr 5.25, alpha 31.47 gives "x 4.00–5.25 m, α 31.5°". no and count are
    /// printed as given, as "no/count".
    /// </summary>
    public static string SliceSummary(int no, int count, double xl, double xr, double alpha, string soil,
        double w, double u, double n, double s, double strength, string ex, string sup) => P(
        $"切片 {no}／{count}：x {xl:0.00}～{xr:0.00} m，α {alpha:0.0}°，{soil}　W {w:0.0}、u·l {u:0.0}、N′ {n:0.0}、S {s:0.0}、τf·l {strength:0.0} kN/m{ex}{sup}",
        $"Slice {no}/{count}: x {xl:0.00}–{xr:0.00} m, α {alpha:0.0}°, {soil}  W {w:0.0}, u·l {u:0.0}, N′ {n:0.0}, S {s:0.0}, τf·l {strength:0.0} kN/m{ex}{sup}",
        $"分割片 {no}／{count}：x {xl:0.00}～{xr:0.00} m、α {alpha:0.0}°、{soil}　W {w:0.0}、u·l {u:0.0}、N′ {n:0.0}、S {s:0.0}、τf·l {strength:0.0} kN/m{ex}{sup}");

    /// <summary>
    /// First line of the slice card; soil follows after a full-width space (zh, ja) or two spaces
    /// (en).
    /// </summary>
    public static string SliceCardHead(int no, int count, string soil) =>
        P($"切片 {no}／{count}　{soil}", $"Slice {no}/{count}  {soil}", $"分割片 {no}／{count}　{soil}");

    /// <summary>
    /// Same position and angle formats as SliceSummary, so the card and the summary line show
    /// matching figures.
    /// </summary>
    public static string SliceCardX(double xl, double xr, double alpha) =>
        P($"x {xl:0.00}～{xr:0.00} m，α = {alpha:0.0}°", $"x {xl:0.00}–{xr:0.00} m, α = {alpha:0.0}°",
            $"x {xl:0.00}～{xr:0.00} m、α = {alpha:0.0}°");

    /// <summary>
    /// The shear force and the available strength τf·l share one decimal, so they can be compared
    /// directly on the card.
    /// </summary>
    public static string SliceCardS(double s, double strength) =>
        P($"S = {s:0.0} kN/m（τf·l = {strength:0.0}）", $"S = {s:0.0} kN/m (τf·l = {strength:0.0})",
            $"S = {s:0.0} kN/m（τf·l = {strength:0.0}）");

    /// <summary>
    /// Left-face pair for the card; unlike SliceInterfaceForces both values are plain doubles, so
    /// nothing is ever dropped as null.
    /// </summary>
    public static string SliceCardEL(double el, double xl) =>
        P($"EL = {el:0.0}、XL = {xl:0.0} kN/m", $"EL = {el:0.0}, XL = {xl:0.0} kN/m", $"EL = {el:0.0}、XL = {xl:0.0} kN/m");

    /// <summary>
    /// Right-face counterpart of SliceCardEL with the same one-decimal format.
    /// </summary>
    public static string SliceCardER(double er, double xr) =>
        P($"ER = {er:0.0}、XR = {xr:0.0} kN/m", $"ER = {er:0.0}, XR = {xr:0.0} kN/m", $"ER = {er:0.0}、XR = {xr:0.0} kN/m");

    public static string PinnedInsetHeader => P(
        "📌 鎖定切片自由體圖（點擊其他切片切換／空白處解鎖）",
        "📌 Pinned slice free-body diagram (click another slice to switch / empty area to unpin)",
        "📌 固定中の分割片自由物体図（他の分割片をクリックで切替／空白部で解除）");

    /// <summary>
    /// The message names the project key [swc] and its slopes entry literally; if that key is
    /// renamed, this text must be changed by hand.
    /// </summary>
    public static string NoSlopeAnalysis =>
        P("（專案無邊坡分析：需 [swc] 之 slopes）", "(No slope analysis in the project: requires slopes under [swc])",
            "（プロジェクトに斜面解析がありません：[swc] の slopes が必要です）");

    /// <summary>
    /// Fallback name for the bottom layer, used where no name is given.
    /// </summary>
    public static string BaseLayerDefault => P("底層", "Base layer", "基盤層");

    /// <summary>
    /// FS is shown to three decimals, so 1.2 prints as 1.200; method is inserted unchanged in all
    /// three variants.
    /// </summary>
    public static string GoverningLabel(string method, double fs) =>
        P($"控制 {method} FS {fs:0.000}", $"Governing {method} FS {fs:0.000}", $"臨界 {method} FS {fs:0.000}");

    /// <summary>
    /// Uses 0.#, at most one decimal with trailing zero dropped, which is coarser than
    /// DragSearchBox: x0 = 10.26 prints as 10.3 here but as 10.26 while dragging, and 12.0 prints
    /// as 12.
    /// </summary>
    public static string SearchRangeLabel(double x0, double x1, double z0, double z1) => P(
        $"圓心搜尋範圍 [{x0:0.#}～{x1:0.#}, {z0:0.#}～{z1:0.#}]",
        $"Center search range [{x0:0.#}–{x1:0.#}, {z0:0.#}–{z1:0.#}]",
        $"中心探索範囲 [{x0:0.#}～{x1:0.#}, {z0:0.#}～{z1:0.#}]");

    /// <summary>
    /// count is printed as passed; English uses "issue(s)" so one wording covers both singular and
    /// plural.
    /// </summary>
    public static string DraftBannerWarn(int count) => P(
        $"⚠️ 算前幾何診斷：偵測到 {count} 處折線異常（圖中紅圈），請開啟「編輯幾何」拖曳修正或改右側表格後按 F5",
        $"⚠️ Pre-run geometry check: {count} polyline issue(s) found (red circles). Open \"Edit geometry\" to drag-fix them or edit the table on the right, then press F5",
        $"⚠️ 計算前の形状診断：折れ線の異常を {count} 箇所検出しました（図中の赤丸）。「形状編集」でドラッグ修正するか右側の表を修正してから F5 を押してください");

    /// <summary>
    /// Shown instead of DraftBannerWarn when no geometry issues are reported; it takes no
    /// arguments.
    /// </summary>
    public static string DraftBannerOk => P(
        "✨ 算前即時幾何預覽（尚未計算滑動面；開啟上方「編輯幾何」可直接拖曳折點、支撐與搜尋框，按 F5 執行穩定分析）",
        "✨ Live pre-run geometry preview (slip surfaces not computed yet; open \"Edit geometry\" above to drag vertices, supports and the search box; press F5 to run the stability analysis)",
        "✨ 計算前の形状プレビュー（すべり面は未計算です。上の「形状編集」で頂点・補強材・探索範囲をドラッグでき、F5 で安定解析を実行します）");

    public static string AxisElevation => P("高程 (m)", "Elevation (m)", "標高 (m)");

    /// <summary>
    /// Hint appended after a title: leading full-width space in zh and ja, two ASCII spaces in en.
    /// </summary>
    public static string SlopeTitleHint => P(
        "　（滾輪縮放、拖曳平移、雙擊復原；移至切片預覽、點擊切片鎖定自由體圖）",
        "  (wheel to zoom, drag to pan, double-click to reset; hover a slice to preview, click to pin its free-body diagram)",
        "　（ホイールで拡大縮小、ドラッグで移動、ダブルクリックで復元。分割片にカーソルでプレビュー、クリックで自由物体図を固定）");

    public static string LegendStrataHatch => P("地層（剖面紋理）", "Strata (hatch)", "地層（断面ハッチ）");

    public static string LegendSlipSurfaces => P("滑動面", "Slip surfaces", "すべり面");

    /// <summary>
    /// A false acceptable adds a suffix and true adds nothing: method "Bishop", fs 0.9876,
    /// acceptable false gives "Bishop  FS 0.988 (not acceptable)".
    /// </summary>
    public static string SurfMethodFs(string method, double fs, bool acceptable) => P(
        $"{method}　FS {fs:0.000}{(acceptable ? "" : "（不可接受）")}",
        $"{method}  FS {fs:0.000}{(acceptable ? "" : " (not acceptable)")}",
        $"{method}　FS {fs:0.000}{(acceptable ? "" : "（不適）")}");

    public static string LegendThickGoverning =>
        P("粗線：控制滑動面", "Bold: governing surface", "太線：臨界すべり面");

    public static string LegendDottedUnacceptable =>
        P("點線：力學不可接受", "Dotted: not acceptable", "点線：力学的に不適");

    public static string LegendFemEquipotential =>
        P("2D FEM 總水頭等勢線", "2D FEM total-head contours", "2D FEM 全水頭等ポテンシャル線");

    /// <summary>
    /// Compact legend form; the depth keeps two decimals and carries no space before the unit.
    /// </summary>
    public static string FilterBandDepth(double d) =>
        P($"薄皮過濾帶 Dmin={d:0.00}m", $"Shallow-skin filter Dmin={d:0.00}m", $"表層すべり除外帯 Dmin={d:0.00}m");

    /// <summary>
    /// Vmin uses 0.# and prints no unit here, whereas FilterVolumeOnly and FilterBandBoth append
    /// m³/m.
    /// </summary>
    public static string FilterVolume(double v) =>
        P($"最小體積過濾 Vmin={v:0.#}", $"Min. volume filter Vmin={v:0.#}", $"最小体積フィルタ Vmin={v:0.#}");

    public static string LegendSafetyMap =>
        P("圓心安全係數雲圖（Safety Map）", "Center FS map (Safety Map)", "中心安全率コンター（Safety Map）");

    /// <summary>
    /// The required FS uses two decimals, fewer than the three used for computed FS values
    /// elsewhere.
    /// </summary>
    public static string RequiredFsContour(double minFs) =>
        P($"規定等值線 FS = {minFs:0.00}", $"Required contour FS = {minFs:0.00}", $"所要安全率等値線 FS = {minFs:0.00}");

    public static string TrialHoverHint => P(
        "移近圓心／點擊鎖定試算滑動面", "Hover a center / click to pin a trial surface", "中心に近づける／クリックで試算すべり面を固定");

    public static string LegendSupports => P("支撐", "Supports", "補強材");

    public static string NoWallPolygon =>
        P("（擋土牆無牆體多邊形）", "(Retaining wall has no body polygons)", "（擁壁の躯体ポリゴンがありません）");

    /// <summary>
    /// dp is the increment in kN/m to one decimal and zs its height above the base to two decimals.
    /// </summary>
    public static string SeismicIncrement(double dp, double zs) => P(
        $"ΔPae = {dp:0.0} kN/m（基底以上 {zs:0.00} m）", $"ΔPae = {dp:0.0} kN/m ({zs:0.00} m above base)",
        $"ΔPae = {dp:0.0} kN/m（底面から {zs:0.00} m）");

    /// <summary>
    /// Dimension labels such as DimToe, DimStem, DimHeel and DimKeyDepth carry no unit and always
    /// show two decimals.
    /// </summary>
    public static string DimToe(double v) => P($"趾 {v:0.00}", $"Toe {v:0.00}", $"つま先 {v:0.00}");

    public static string DimStem(double v) => P($"牆身 {v:0.00}", $"Stem {v:0.00}", $"たて壁 {v:0.00}");

    public static string DimHeel(double v) => P($"踵 {v:0.00}", $"Heel {v:0.00}", $"かかと {v:0.00}");

    public static string DimKeyDepth(double v) => P($"榫深 {v:0.00}", $"Key depth {v:0.00}", $"突起深 {v:0.00}");

    /// <summary>
    /// Eccentricity and its limit share three decimals so the two can be compared digit by digit;
    /// FS values use two and base pressures one decimal in kPa.
    /// </summary>
    public static string WallSummary(double fsSliding, double fsOverturning, double e, double eLimit, double qmax, double qmin) => P(
        $"滑動 FS {fsSliding:0.00}、傾倒 FS {fsOverturning:0.00}、偏心 e {e:0.000} m（限 {eLimit:0.000}）、qmax {qmax:0.0} kPa、qmin {qmin:0.0} kPa",
        $"Sliding FS {fsSliding:0.00}, overturning FS {fsOverturning:0.00}, eccentricity e {e:0.000} m (limit {eLimit:0.000}), qmax {qmax:0.0} kPa, qmin {qmin:0.0} kPa",
        $"滑動 FS {fsSliding:0.00}、転倒 FS {fsOverturning:0.00}、偏心 e {e:0.000} m（許容 {eLimit:0.000}）、qmax {qmax:0.0} kPa、qmin {qmin:0.0} kPa");

    public static string LegendMaterialsHatch => P("材料（剖面紋理）", "Materials (hatch)", "材料（断面ハッチ）");

    public static string LegendBackfill(string hatch) => P($"背填土：{hatch}", $"Backfill: {hatch}", $"裏込め土：{hatch}");

    public static string LegendBackPressure => P("背面壓力分布", "Back-face pressures", "背面圧力分布");

    public static string ActiveEarthPressureKa => P("主動土壓 Ka·σv′", "Active Ka·σv′", "主働土圧 Ka·σv′");

    public static string SurchargeLateral => P("超載側壓", "Surcharge lateral", "上載側圧");

    public static string WaterPressure => P("水壓", "Water pressure", "水圧");

    public static string BaseReactionKpa => P("基底反力 (kPa)", "Base reaction (kPa)", "底面反力 (kPa)");

    /// <summary>
    /// rx is the distance from the toe, three decimals in metres.
    /// </summary>
    public static string ResultantFromToe(double rx) =>
        P($"合力作用點（距牆趾 {rx:0.000} m）", $"Resultant ({rx:0.000} m from toe)", $"合力作用点（つま先から {rx:0.000} m）");

    public static string LegendSeismicIncrement => P("地震土壓增量（合力）", "Seismic increment (resultant)", "地震時土圧増分（合力）");

    public static string PressureInclination(double deg) =>
        P($"土壓作用傾角 {deg:0.0}°", $"Earth pressure inclination {deg:0.0}°", $"土圧作用傾角 {deg:0.0}°");

    /// <summary>
    /// hb is printed to two decimals; Japanese names the heel as the upstream end.
    /// </summary>
    public static string HeelWaterLevel(double hb) => P($"壩踵水位 {hb:0.00} m", $"Water level at heel {hb:0.00} m", $"上流端水位 {hb:0.00} m");

    public static string SigmaHeel => P("σ踵", "σheel", "σ上流端");

    public static string SigmaToe => P("σ趾", "σtoe", "σ下流端");

    /// <summary>
    /// English begins with a space while zh and ja start with a full-width bracket, so the suffix
    /// is appended straight onto a title; units here are tonnes and metres, not kN and kPa.
    /// </summary>
    public static string DamTitleSuffix => P("（上游在右；單位 t、m）", " (upstream on the right; units t, m)", "（上流側が右；単位 t、m）");

    /// <summary>
    /// FS values arrive as strings, so their precision and any placeholder text come from the
    /// caller. middleThird only selects inside or outside. Stress is printed in t/m², consistent
    /// with DamTitleSuffix.
    /// </summary>
    public static string DamSummary(string fsSliding, string fsOverturning, double xr, double e, bool middleThird, double sigmaMax) => P(
        $"滑動 FS {fsSliding}、傾倒 FS {fsOverturning}、合力距壩踵 {xr:0.00} m、e = {e:0.00} m（中央 1/3 {(middleThird ? "內" : "外")}）、σmax {sigmaMax:0.00} t/m²",
        $"Sliding FS {fsSliding}, overturning FS {fsOverturning}, resultant {xr:0.00} m from heel, e = {e:0.00} m ({(middleThird ? "inside" : "outside")} middle third), σmax {sigmaMax:0.00} t/m²",
        $"滑動 FS {fsSliding}、転倒 FS {fsOverturning}、合力位置 上流端から {xr:0.00} m、e = {e:0.00} m（ミドルサード{(middleThird ? "内" : "外")}）、σmax {sigmaMax:0.00} t/m²");

    public static string LegendDamBody(string hatch) => P($"壩體：{hatch}", $"Dam body: {hatch}", $"堤体：{hatch}");

    public static string LegendSediment(string hatch) => P($"淤砂：{hatch}", $"Sediment: {hatch}", $"堆砂：{hatch}");

    public static string LegendOriginalGround(string hatch) => P($"原地盤：{hatch}", $"Foundation: {hatch}", $"基礎地盤：{hatch}");

    public static string LegendForcesStresses => P("力與應力", "Forces & stresses", "荷重と応力");

    public static string LegendHorizontalForce => P("水平力（t/m，指向下游）", "Horizontal force (t/m, downstream)", "水平力（t/m、下流向き）");

    public static string LegendSumVPoint => P("ΣV 合力作用點", "ΣV resultant point", "ΣV 合力作用点");

    public static string LegendMiddleThird => P("壩底中央 1/3", "Middle third of base", "堤底ミドルサード");

    public static string LegendDamBaseStress => P("壩底垂直應力 (t/m²)", "Base vertical stress (t/m²)", "堤底鉛直応力 (t/m²)");

    public static string ResultantBase => P("基底", "Base", "底面");

    public static string InterfaceNo(int no) => P($"介面 {no}", $"Interface {no}", $"境界面 {no}");

    /// <summary>
    /// label is the caller's text, for example ResultantBase or InterfaceNo output; N has one
    /// decimal and e three.
    /// </summary>
    public static string ResultantText(string label, double n, double e) => P($"{label}：N = {n:0.0} kN/m、e = {e:0.000} m",
        $"{label}: N = {n:0.0} kN/m, e = {e:0.000} m", $"{label}：N = {n:0.0} kN/m、e = {e:0.000} m");

    /// <summary>
    /// zh is the height at which ΣH acts, two decimals in metres.
    /// </summary>
    public static string SumH(double sumH, double zh) =>
        P($"ΣH = {sumH:0.0} kN/m（作用高 {zh:0.00} m）", $"ΣH = {sumH:0.0} kN/m (acting at {zh:0.00} m)",
            $"ΣH = {sumH:0.0} kN/m（作用高さ {zh:0.00} m）");

    public static string EffectiveHeight(double v) => P($"有效高 {v:0.00}", $"Effective H {v:0.00}", $"有効高 {v:0.00}");

    public static string TopWidth(double v) => P($"頂寬 {v:0.00}", $"Top width {v:0.00}", $"天端幅 {v:0.00}");

    /// <summary>
    /// Every value except the interface count arrives preformatted as a string; interfaces is
    /// printed as passed, with "interface(s)" in English.
    /// </summary>
    public static string GabionSummary(string fsSliding, string fsOverturning, string e, string qmax, int interfaces) => P(
        $"基底滑動 FS {fsSliding}、傾倒 FS {fsOverturning}、e = {e} m、qmax {qmax} kPa；介面 {interfaces} 處（合力作用點與中央 1/3）",
        $"Base sliding FS {fsSliding}, overturning FS {fsOverturning}, e = {e} m, qmax {qmax} kPa; {interfaces} interface(s) (resultant points and middle third)",
        $"底面滑動 FS {fsSliding}、転倒 FS {fsOverturning}、e = {e} m、qmax {qmax} kPa；境界面 {interfaces} 箇所（合力作用点とミドルサード）");

    public static string LegendGabion(string hatch) => P($"蛇籠：{hatch}", $"Gabion: {hatch}", $"ふとん籠：{hatch}");

    public static string LegendStepSoil(string hatch) => P($"階梯土體：{hatch}", $"Stepped fill: {hatch}", $"段状土体：{hatch}");

    public static string LegendBackfillAndGround(string hatch) => P($"背填與地盤：{hatch}", $"Backfill & ground: {hatch}", $"裏込め・地盤：{hatch}");

    public static string LegendResultantsStress => P("合力與應力", "Resultants & stresses", "合力と応力");

    public static string BaseResultantPoint => P("基底合力作用點", "Base resultant", "底面合力作用点");

    public static string InterfaceResultantPoint => P("介面合力作用點", "Interface resultant", "境界面合力作用点");

    /// <summary>
    /// Literal text stating the middle-third rule |e| ≤ B/6; no value is computed here.
    /// </summary>
    public static string MiddleThirdB6 => P("中央 1/3（|e| ≤ B/6）", "Middle third (|e| ≤ B/6)", "ミドルサード（|e| ≤ B/6）");

    public static string MseIncomplete => P("（加勁擋土牆結果不完整）", "(Reinforced-soil wall results incomplete)", "（補強土壁の結果が不完全です）");

    /// <summary>
    /// ng true appends a fail marker and false adds nothing: no 3, tmax 12.34, ratios 0.876 and
    /// 1.2, ng true gives "3: Tmax 12.3, tension ratio 0.88, pullout ratio 1.20 (fails)".
    /// </summary>
    public static string MseLevelNote(int no, double tmax, double tensionRatio, double pulloutRatio, bool ng) => P(
        $"{no}：Tmax {tmax:0.0}、拉力比 {tensionRatio:0.00}、拉出比 {pulloutRatio:0.00}{(ng ? "（不符）" : "")}",
        $"{no}: Tmax {tmax:0.0}, tension ratio {tensionRatio:0.00}, pullout ratio {pulloutRatio:0.00}{(ng ? " (fails)" : "")}",
        $"{no}：Tmax {tmax:0.0}、引張比 {tensionRatio:0.00}、引抜き比 {pulloutRatio:0.00}{(ng ? "（不適合）" : "")}");

    /// <summary>
    /// Shorter label than MseLevelNote: same ratio formats and fail marker, without Tmax.
    /// </summary>
    public static string MseLevelLabel(int no, double tensionRatio, double pulloutRatio, bool ng) => P(
        $"{no}：拉力比 {tensionRatio:0.00}、拉出比 {pulloutRatio:0.00}{(ng ? "（不符）" : "")}",
        $"{no}: tension {tensionRatio:0.00}, pullout {pulloutRatio:0.00}{(ng ? " (fails)" : "")}",
        $"{no}：引張比 {tensionRatio:0.00}、引抜き比 {pulloutRatio:0.00}{(ng ? "（不適合）" : "")}");

    public static string F1EarthPressure => P("F1（土壓）", "F1 (earth)", "F1（土圧）");

    public static string F2Surcharge => P("F2（超載）", "F2 (surcharge)", "F2（上載荷重）");

    public static string EmbedDepth(double v) => P($"埋入 {v:0.00}", $"Embedment {v:0.00}", $"根入れ {v:0.00}");

    /// <summary>
    /// name is the combination label; sliding two decimals, e three, σv one.
    /// </summary>
    public static string MseComboSummary(string name, double sliding, double e, double sigmaV) => P(
        $"{name}：滑動 {sliding:0.00}、e = {e:0.000} m、σv {sigmaV:0.0}",
        $"{name}: sliding {sliding:0.00}, e = {e:0.000} m, σv {sigmaV:0.0}",
        $"{name}：滑動比 {sliding:0.00}、e = {e:0.000} m、σv {sigmaV:0.0}");

    /// <summary>
    /// failed must not be null, since its Count is read in every variant. An empty list gives the
    /// all-pass ending; otherwise the numbers are joined as listed: failed [2, 5] gives "layer 2, 5
    /// fail" in English and "第 2、5 層不符" in Chinese. levels is printed as passed and is not compared
    /// with failed.
    /// </summary>
    public static string MseSummary(double kaR, double kab, string combo, int levels, IReadOnlyList<int> failed) => P(
        $"Ka(加勁區) {kaR:0.000}、Kab(背填) {kab:0.000}；{combo}；{levels} 層加勁材{(failed.Count > 0 ? "，第 " + string.Join("、", failed) + " 層不符" : "，各層符合")}",
        $"Ka (reinforced zone) {kaR:0.000}, Kab (backfill) {kab:0.000}; {combo}; {levels} reinforcement layer(s){(failed.Count > 0 ? ", layer " + string.Join(", ", failed) + " fail" : ", all layers pass")}",
        $"Ka（補強領域）{kaR:0.000}、Kab（裏込め）{kab:0.000}；{combo}；補強材 {levels} 層{(failed.Count > 0 ? "、第 " + string.Join("、", failed) + " 層が不適合" : "、全層適合")}");

    public static string LegendMseFill(string hatch) => P($"加勁區回填：{hatch}", $"Reinforced fill: {hatch}", $"補強領域盛土：{hatch}");

    public static string LegendFacing(string hatch) => P($"牆面：{hatch}", $"Facing: {hatch}", $"壁面：{hatch}");

    public static string LegendReinforcement => P("加勁材", "Reinforcement", "補強材");

    public static string ActiveZoneLa => P("主動區 La", "Active zone La", "主働領域 La");

    public static string ResistantZoneLe => P("抗拉段 Le", "Resistant zone Le", "抵抗領域 Le");

    public static string PotentialFailureSurface => P("潛在破壞面", "Potential failure surface", "潜在破壊面");

    public static string RedTensionPulloutFails => P("紅色：拉力或拉出不符", "Red: tension or pullout fails", "赤：引張または引抜きが不適合");

    public static string ProfileIncomplete => P("（鑽孔地層剖面資料不完整）", "(Borehole profile data incomplete)", "（ボーリング地層断面データが不完全です）");

    /// <summary>
    /// offset is printed to one decimal with its sign kept, so points on either side of the line
    /// read as positive or negative.
    /// </summary>
    public static string BoreHead(string name, double offset) =>
        P($"{name}（垂距 {offset:0.0} m）", $"{name} (offset {offset:0.0} m)", $"{name}（離れ {offset:0.0} m）");

    public static string AxisChainage => P("里程 (m，自剖面線起點)", "Chainage (m, from line start)", "距離 (m、断面線始点から)");

    /// <summary>
    /// vex uses 0.#: 5 prints as ×5 and 2.5 as ×2.5.
    /// </summary>
    public static string ProfileTitle(string title, double length, double vex) => P(
        $"{title}（剖面線長 {length:0.0} m；鉛直放大 {vex:0.#} 倍）",
        $"{title} (section line {length:0.0} m; vertical exaggeration ×{vex:0.#})",
        $"{title}（断面線長 {length:0.0} m；鉛直倍率 {vex:0.#} 倍）");

    /// <summary>
    /// The message names the [[swc.slopes]] table literally; it pairs with ProfileCannotWrite, and
    /// the choice between the two is made by the caller.
    /// </summary>
    public static string ProfileCanWrite => P(
        "各地層單元皆有土壤參數：可「寫入邊坡」為 [[swc.slopes]] 之剖面模型（地表、地層、地下水位）",
        "All strata units have soil parameters: use \"Write to slope\" to create a [[swc.slopes]] section model (ground, strata, groundwater)",
        "すべての地層単位に土質パラメータがあります：「斜面に書き込み」で [[swc.slopes]] の断面モデル（地表面・地層・地下水位）を作成できます");

    public static string ProfileCannotWrite => P(
        "部分地層單元未給土壤參數，無法寫入邊坡", "Some strata units lack soil parameters; cannot write to a slope",
        "一部の地層単位に土質パラメータがないため、斜面に書き込めません");

    public static string LegendProfileUnits => P("地層單元（剖面紋理）", "Strata units (hatch)", "地層単位（断面ハッチ）");

    public static string LegendBores => P("鑽孔", "Boreholes", "ボーリング");

    public static string BoreColumn => P("鑽孔柱（各單元色）", "Borehole log (unit colors)", "柱状図（単位ごとの色）");

    /// <summary>
    /// The 50 is literal text describing the bar scale and is not tied to any value in this class.
    /// </summary>
    public static string SptBar => P("SPT-N（長條 50 為滿）", "SPT-N (bar full at 50)", "SPT-N（棒 50 で満）");

    /// <summary>
    /// count is passed separately and not derived from names. names is joined once per variant, so
    /// the sequence is enumerated three times per call.
    /// </summary>
    public static string BoxSelectSupports(int count, IEnumerable<string> names) => P(
        $"📦 剖面框選：已選取 {count} 支支撐構件（{string.Join("、", names)}）",
        $"📦 Box select: {count} support member(s) selected ({string.Join(", ", names)})",
        $"📦 範囲選択：補強材 {count} 本を選択しました（{string.Join("、", names)}）");

    /// <summary>
    /// bestFs and maxFs are printed in the order passed, three decimals each; count is printed as
    /// given.
    /// </summary>
    public static string BoxSelectGrid(int count, double bestFs, double maxFs) => P(
        $"📦 框選區域共 {count} 個試算圓心，FS 範圍 {bestFs:0.000}～{maxFs:0.000}（已自動鎖定區內最低 FS 滑動面）",
        $"📦 {count} trial center(s) in the box, FS {bestFs:0.000}–{maxFs:0.000} (the lowest-FS surface in the box is pinned)",
        $"📦 範囲内の試算中心 {count} 点、FS 範囲 {bestFs:0.000}～{maxFs:0.000}（範囲内の最小 FS すべり面を自動固定）");

    /// <summary>
    /// Built by concatenation, not interpolation; an empty names leaves nothing between the colon
    /// and the hint. names is enumerated once per variant.
    /// </summary>
    public static string SupportsSelected(IEnumerable<string> names) =>
        P("已選取支撐：" + string.Join("、", names) + "（Shift+點擊可加減選）",
            "Selected supports: " + string.Join(", ", names) + " (Shift+click to add/remove)",
            "選択した補強材：" + string.Join("、", names) + "（Shift+クリックで追加・解除）");

    public static string SupportSelectionCleared =>
        P("已取消支撐選取", "Support selection cleared", "補強材の選択を解除しました");

    public static string TrialCenterLabel(double xc, double zc) =>
        P($"試算圓心 ({xc:0.00}, {zc:0.00})", $"Trial center ({xc:0.00}, {zc:0.00})", $"試算中心 ({xc:0.00}, {zc:0.00})");

    /// <summary>
    /// Fixed message; counterpart of TrialPinnedPrefix and TrialHoverPrefix.
    /// </summary>
    public static string TrialUnpinned => P("已解除鎖定試算滑動面", "Trial slip surface unpinned", "試算すべり面の固定を解除しました");

    /// <summary>
    /// The English form ends with a space so it can sit directly before a label; zh and ja end with
    /// a closing bracket instead.
    /// </summary>
    public static string TrialPinnedPrefix => P("📌【鎖定試算面】", "📌 [Pinned trial] ", "📌【固定中の試算面】");

    public static string TrialHoverPrefix => P("🔍【試算滑動面】", "🔍 [Trial surface] ", "🔍【試算すべり面】");

    /// <summary>
    /// Starts with its own comma so it fits the radiusText slot of TrialSummary; callers that have
    /// no radius can pass an empty string there.
    /// </summary>
    public static string TrialRadius(double r) => P($"，R = {r:0.00} m", $", R = {r:0.00} m", $"、R = {r:0.00} m");

    /// <summary>
    /// The 0.80 m figure is literal text, so any depth threshold this warning describes has to be
    /// kept in step by hand. The leading spacing lets it fill the skinWarn slot of TrialSummary.
    /// </summary>
    public static string TrialShallowSkinWarn => P(
        "　⚠️ 淺層貼坡表皮滑動（Dmax < 0.80 m，建議檢核凝聚力 c′ 或設定最小滑動深度）",
        "  ⚠️ Shallow skin slide (Dmax < 0.80 m; check cohesion c′ or set a minimum slip depth)",
        "　⚠️ 表層すべり（Dmax < 0.80 m。粘着力 c′ の確認または最小すべり深さの設定を推奨）");

    /// <summary>
    /// Pass phrase for the passText slot; it shows only the required FS, no difference.
    /// </summary>
    public static string TrialPass(double minFs) => P($"≥ 規定 {minFs:0.00}", $"≥ required {minFs:0.00}", $"≥ 所要 {minFs:0.00}");

    /// <summary>
    /// diff uses a two-section format that always shows a sign: -0.0426 prints as "-0.043" and 0.05
    /// as "+0.050". Zero takes the first section and prints "+0.000".
    /// </summary>
    public static string TrialFail(double minFs, double diff) => P($"< 規定 {minFs:0.00}（差 {diff:+0.000;-0.000}）",
        $"< required {minFs:0.00} (diff {diff:+0.000;-0.000})", $"< 所要 {minFs:0.00}（差 {diff:+0.000;-0.000}）");

    /// <summary>
    /// Assembles the trial line from parts: prefix, passText, radiusText and skinWarn are inserted
    /// raw. With prefix from TrialHoverPrefix, label "Trial center (3.00, 5.00)", fs 1.1234,
    /// TrialFail text and an empty skinWarn, the English reads "🔍 [Trial surface] Trial center
    /// (3.00, 5.00): FS = 1.123 (&lt; required 1.50 (diff -0.377)), R = ..., max depth ...".
    /// </summary>
    public static string TrialSummary(string prefix, string label, double fs, string passText, string radiusText,
        double maxDepth, double span, string skinWarn) => P(
        $"{prefix}{label}：FS = {fs:0.000}（{passText}）{radiusText}，最大深度 Dmax = {maxDepth:0.00} m，跨距 {span:0.00} m{skinWarn}",
        $"{prefix}{label}: FS = {fs:0.000} ({passText}){radiusText}, max depth Dmax = {maxDepth:0.00} m, span {span:0.00} m{skinWarn}",
        $"{prefix}{label}：FS = {fs:0.000}（{passText}）{radiusText}、最大深さ Dmax = {maxDepth:0.00} m、スパン {span:0.00} m{skinWarn}");

    /// <summary>
    /// pinned chooses the pin or preview heading; label is appended after a colon.
    /// </summary>
    public static string TrialCardHead(bool pinned, string label) =>
        P((pinned ? "📌 已鎖定試算面" : "🔍 試算滑動面預覽") + "：" + label,
            (pinned ? "📌 Pinned trial surface" : "🔍 Trial surface preview") + ": " + label,
            (pinned ? "📌 固定中の試算面" : "🔍 試算すべり面プレビュー") + "：" + label);

    /// <summary>
    /// Same signed diff format as TrialFail, so a trial exactly at the required FS shows "+0.000".
    /// </summary>
    public static string TrialCardFs(double fs, double minFs, double diff) => P(
        $"安全係數 FS = {fs:0.000}（規定 ≥ {minFs:0.00}，差值 {diff:+0.000;-0.000}）",
        $"Factor of safety FS = {fs:0.000} (required ≥ {minFs:0.00}, diff {diff:+0.000;-0.000})",
        $"安全率 FS = {fs:0.000}（所要 ≥ {minFs:0.00}、差 {diff:+0.000;-0.000}）");

    /// <summary>
    /// Depth and span both keep two decimals; the full-width bar separates them in every language.
    /// </summary>
    public static string TrialCardDepth(double maxDepth, double span) => P(
        $"最大滑動深度 Dmax = {maxDepth:0.00} m｜水平跨距 L = {span:0.00} m",
        $"Max slip depth Dmax = {maxDepth:0.00} m｜horizontal span L = {span:0.00} m",
        $"最大すべり深さ Dmax = {maxDepth:0.00} m｜水平スパン L = {span:0.00} m");

    /// <summary>
    /// Begins with its own bar separator so it can be appended straight after TrialCardDepth.
    /// </summary>
    public static string TrialCardRadius(double r) => P($"｜半徑 R = {r:0.00} m", $"｜radius R = {r:0.00} m", $"｜半径 R = {r:0.00} m");

    /// <summary>
    /// Repeats the literal 0.80 m of TrialShallowSkinWarn, so both texts need the same change if
    /// the figure moves.
    /// </summary>
    public static string TrialCardShallow => P(
        "⚠️ 淺層貼坡表皮滑動（Dmax < 0.80 m）：可能為無凝聚力表皮假極值！",
        "⚠️ Shallow skin slide (Dmax < 0.80 m): may be a spurious cohesionless surface minimum!",
        "⚠️ 表層すべり（Dmax < 0.80 m）：粘着力のない表層による見かけの最小値の可能性があります！");

    public static string TrialCardUnpinHint =>
        P("點擊同一圓心或按右鍵可解除鎖定", "Click the same center or right-click to unpin", "同じ中心をクリックまたは右クリックで固定解除");

    /// <summary>
    /// Paired with TrialCardUnpinHint; which one is shown is decided by the caller.
    /// </summary>
    public static string TrialCardPinHint => P("左鍵點擊圓心可鎖定此試算滑動面與控制面比對",
        "Left-click the center to pin this trial surface and compare it with the governing one",
        "中心を左クリックするとこの試算面を固定して臨界すべり面と比較できます");

    public static string GridBoundaryHitWarning => P(
        "⚠️ 極值觸及搜尋框邊界，請擴大搜尋範圍",
        "⚠️ The minimum lies on the search-box boundary; enlarge the search range",
        "⚠️ 最小値が探索範囲の境界にあります。探索範囲を拡大してください");

    /// <summary>
    /// Combined form of FilterBandDepthOnly and FilterVolumeOnly with the same number formats: Dmin
    /// two decimals, Vmin 0.# in m³/m.
    /// </summary>
    public static string FilterBandBoth(double d, double v) => P($"🛡️ 淺層薄皮過濾帶 Dmin = {d:0.00} m ｜ Vmin = {v:0.#} m³/m",
        $"🛡️ Shallow-skin filter band Dmin = {d:0.00} m ｜ Vmin = {v:0.#} m³/m",
        $"🛡️ 表層すべり除外帯 Dmin = {d:0.00} m ｜ Vmin = {v:0.#} m³/m");

    public static string FilterBandDepthOnly(double d) => P($"🛡️ 淺層薄皮過濾帶 Dmin = {d:0.00} m", $"🛡️ Shallow-skin filter band Dmin = {d:0.00} m",
        $"🛡️ 表層すべり除外帯 Dmin = {d:0.00} m");

    /// <summary>
    /// Volume-only form; Vmin uses 0.#, so 12.0 prints as 12 and 12.34 as 12.3.
    /// </summary>
    public static string FilterVolumeOnly(double v) => P($"🛡️ 最小滑動體積過濾 Vmin = {v:0.#} m³/m", $"🛡️ Min. slip volume filter Vmin = {v:0.#} m³/m",
        $"🛡️ 最小すべり体積フィルタ Vmin = {v:0.#} m³/m");

    public static string BoundaryHitCenter =>
        P("⚠ 觸界極值圓心", "⚠ Boundary minimum center", "⚠ 境界上の最小中心");

    /// <summary>
    /// Concatenation rather than interpolation; a null name simply contributes nothing after the
    /// colon.
    /// </summary>
    public static string CulvertTitle(string name) =>
        P("RC 箱涵結構斷面：" + name, "RC box culvert section: " + name, "RC ボックスカルバート断面：" + name);

    /// <summary>
    /// The culvert dimension labels (CulvertClearWidth to CulvertCover) all use two decimals in
    /// metres.
    /// </summary>
    public static string CulvertClearWidth(double v) =>
        P($"淨寬 B = {v:0.00} m", $"Clear width B = {v:0.00} m", $"内空幅 B = {v:0.00} m");

    public static string CulvertClearHeight(double v) =>
        P($"淨高 H = {v:0.00} m", $"Clear height H = {v:0.00} m", $"内空高 H = {v:0.00} m");

    public static string CulvertWall(double v) =>
        P($"壁厚 tw = {v:0.00} m", $"Wall tw = {v:0.00} m", $"側壁厚 tw = {v:0.00} m");

    public static string CulvertTopSlab(double v) =>
        P($"頂版 ts = {v:0.00} m", $"Top slab ts = {v:0.00} m", $"頂版厚 ts = {v:0.00} m");

    public static string CulvertBottomSlab(double v) =>
        P($"底版 tb = {v:0.00} m", $"Bottom slab tb = {v:0.00} m", $"底版厚 tb = {v:0.00} m");

    public static string CulvertCover(double v) =>
        P($"覆土 C = {v:0.00} m", $"Cover C = {v:0.00} m", $"土被り C = {v:0.00} m");

    public static string CulvertTitleHint => P("　（滑鼠移至尺寸亮起淺藍底框，點擊原地輸入算式改值）",
        "  (hover a dimension to highlight it; click to edit the value with an expression)",
        "　（寸法にカーソルを合わせると水色枠が表示され、クリックで式を入力して値を変更できます）");

    /// <summary>
    /// Outer sizes and cover are printed as passed; nothing here derives them from the clear
    /// dimensions.
    /// </summary>
    public static string CulvertFooter(double outerWidth, double outerHeight, double cover) => P(
        $"外寬 {outerWidth:0.00} m × 外高 {outerHeight:0.00} m｜頂版覆土 {cover:0.00} m",
        $"Outer width {outerWidth:0.00} m × outer height {outerHeight:0.00} m｜cover over top slab {cover:0.00} m",
        $"外幅 {outerWidth:0.00} m × 外高 {outerHeight:0.00} m｜頂版上の土被り {cover:0.00} m");

    /// <summary>
    /// Same concatenation pattern as CulvertTitle.
    /// </summary>
    public static string TankTitle(string name) =>
        P("RC 盛水池／滯洪池斷面：" + name, "RC tank / detention pond section: " + name, "RC 貯水槽／調整池断面：" + name);

    public static string TankInnerWidth(double v) =>
        P($"池內寬 B = {v:0.00} m", $"Inner width B = {v:0.00} m", $"槽内幅 B = {v:0.00} m");

    public static string TankDepth(double v) =>
        P($"池深 H = {v:0.00} m", $"Depth H = {v:0.00} m", $"槽深 H = {v:0.00} m");

    public static string TankWall(double v) =>
        P($"池壁厚 tw = {v:0.00} m", $"Wall tw = {v:0.00} m", $"側壁厚 tw = {v:0.00} m");

    public static string TankBase(double v) =>
        P($"底版厚 tb = {v:0.00} m", $"Base slab tb = {v:0.00} m", $"底版厚さ tb = {v:0.00} m");

    public static string TankTitleHint => P("　（點擊任一尺寸標註可原地輸入算式修改）",
        "  (click any dimension to edit it with an expression)", "　（任意の寸法をクリックして式で変更できます）");

    /// <summary>
    /// waterDepth and freeboard are shown separately; their sum is not computed here.
    /// </summary>
    public static string TankFooter(double waterDepth, double freeboard) => P(
        $"設計蓄水深 {waterDepth:0.00} m｜出水高 {freeboard:0.00} m",
        $"Design water depth {waterDepth:0.00} m｜freeboard {freeboard:0.00} m",
        $"計画貯水深 {waterDepth:0.00} m｜余裕高 {freeboard:0.00} m");

    public static string ChannelTitle(string name) =>
        P("渠道／排水溝結構斷面：" + name, "Channel / drainage ditch section: " + name, "水路／排水路断面：" + name);

    public static string ChannelBottomWidth(double v) =>
        P($"渠底寬 b = {v:0.00} m", $"Bottom width b = {v:0.00} m", $"底幅 b = {v:0.00} m");

    public static string ChannelDepth(double v) =>
        P($"渠深 d = {v:0.00} m", $"Depth d = {v:0.00} m", $"水路深 d = {v:0.00} m");

    public static string ChannelLining(double v) =>
        P($"襯砌厚 t = {v:0.00} m", $"Lining t = {v:0.00} m", $"覆工厚 t = {v:0.00} m");

    public static string ChannelTitleHint => P("　（點擊尺寸標註可原地輸入算式修改）",
        "  (click a dimension to edit it with an expression)", "　（寸法をクリックして式で変更できます）");

    /// <summary>
    /// sideSlope uses 0.##: 1.5 prints as "1:1.5" and 2 as "1:2".
    /// </summary>
    public static string ChannelFooter(double designDepth, double sideSlope, double freeboard) => P(
        $"設計水深 {designDepth:0.00} m｜坡比 1:{sideSlope:0.##}｜出水高 {freeboard:0.00} m",
        $"Design depth {designDepth:0.00} m｜side slope 1:{sideSlope:0.##}｜freeboard {freeboard:0.00} m",
        $"計画水深 {designDepth:0.00} m｜のり勾配 1:{sideSlope:0.##}｜余裕高 {freeboard:0.00} m");

    public static string PulseDefaultLabel =>
        P("問題構件檢核點", "Flagged element check point", "問題要素の照査点");

    public static string EditDimTip =>
        P("✏️ 點擊輸入算式改值", "✏️ Click to enter an expression", "✏️ クリックで式を入力");

    /// <summary>
    /// Both widths are printed to two decimals; topRight is the front batter plus top width as
    /// named in the text.
    /// </summary>
    public static string GeoWarnGravityOverhang(double baseWidth, double topRight) => P(
        $"底寬 B={baseWidth:0.00} m 小於前坡＋頂寬 ({topRight:0.00} m)，牆背出現倒懸",
        $"Base width B={baseWidth:0.00} m is less than front batter + top width ({topRight:0.00} m); the back face overhangs",
        $"底幅 B={baseWidth:0.00} m が前面勾配＋天端幅 ({topRight:0.00} m) より小さく、背面がオーバーハングしています");

    /// <summary>
    /// x0 and x1 are printed as given; the out-of-range test itself happens before this text is
    /// requested.
    /// </summary>
    public static string GeoWarnKeyOutside(double x0, double x1, double baseWidth) => P(
        $"止滑榫位置 [{x0:0.00}～{x1:0.00} m] 超出底版寬度 B={baseWidth:0.00} m",
        $"Shear key position [{x0:0.00}–{x1:0.00} m] lies outside the base width B={baseWidth:0.00} m",
        $"突起位置 [{x0:0.00}～{x1:0.00} m] が底版幅 B={baseWidth:0.00} m を超えています");

    /// <summary>
    /// The wording states the rule t &lt; H; this method only formats the two values.
    /// </summary>
    public static string GeoWarnBaseTooThick(double t, double h) => P(
        $"底版厚 t={t:0.00} m 不得大於或等於總牆高 H={h:0.00} m",
        $"Base thickness t={t:0.00} m must be less than the total wall height H={h:0.00} m",
        $"底版厚 t={t:0.00} m は全壁高 H={h:0.00} m 未満である必要があります");

    public static string GeoWarnStemTopThicker(double top, double bottom) => P(
        $"牆頂厚 {top:0.00} m 大於牆底厚 {bottom:0.00} m",
        $"Stem top thickness {top:0.00} m exceeds the stem bottom thickness {bottom:0.00} m",
        $"たて壁天端厚 {top:0.00} m が下端厚 {bottom:0.00} m より大きくなっています");

    /// <summary>
    /// hw and H share two decimals so an exceedance is visible in the printed figures.
    /// </summary>
    public static string GeoWarnWaterAboveWall(double hw, double h) => P(
        $"牆背水位高 {hw:0.00} m 超出牆高 H={h:0.00} m",
        $"Water height behind the wall {hw:0.00} m exceeds the wall height H={h:0.00} m",
        $"背面水位高 {hw:0.00} m が壁高 H={h:0.00} m を超えています");

    public static string EmbedDepthDim(double v) => P($"埋深 {v:0.00}", $"Embed {v:0.00}", $"根入れ {v:0.00}");

    public static string OriginMarker =>
        P("基準點 (牆趾底 0,0)", "Datum (toe bottom 0,0)", "基準点（つま先下端 0,0）");

    /// <summary>
    /// hw keeps two decimals; every variant begins with a down-pointing triangle marker.
    /// </summary>
    public static string WaterLevelHw(double hw) =>
        P($"▼ 水位 hw = {hw:0.00} m", $"▼ Water hw = {hw:0.00} m", $"▼ 背面水位 hw = {hw:0.00} m");

    public static string SurchargeQ(double q) =>
        P($"超載 q = {q:0.0} kPa", $"Surcharge q = {q:0.0} kPa", $"上載荷重 q = {q:0.0} kPa");

    public static string DimTop(double v) => P($"頂 {v:0.00}", $"Top {v:0.00}", $"天端 {v:0.00}");

    /// <summary>
    /// v is the key's distance from the toe, two decimals.
    /// </summary>
    public static string KeyFromToe(double v) => P($"榫距趾 {v:0.00}", $"Key from toe {v:0.00}", $"突起位置 {v:0.00}");

    public static string WallDraftFooter => P(
        "📐 算前即時比例尺寸草圖（修改右側參數或開啟「編輯幾何」拖曳牆高／趾踵版即同步更新；按 F5 執行安定與配筋檢核）",
        "📐 Live pre-run scale sketch (updates as you edit the parameters on the right or drag wall height / toe / heel in \"Edit geometry\"; press F5 to run stability and reinforcement checks)",
        "📐 計算前の縮尺寸法スケッチ（右側パラメータの変更や「形状編集」での壁高・つま先・かかとのドラッグに連動。F5 で安定・配筋照査を実行）");

    public static string LegendDraft => P("草圖圖例", "Sketch legend", "スケッチ凡例");

    public static string LegendRcWall => P("RC／混凝土牆體", "RC / concrete wall", "RC／コンクリート躯体");

    /// <summary>
    /// beta uses 0.#, so 20 prints as 20 and 22.5 as 22.5.
    /// </summary>
    public static string LegendBackfillBeta(double beta) =>
        P($"背填土（β={beta:0.#}°）", $"Backfill (β={beta:0.#}°)", $"裏込め土（β={beta:0.#}°）");

    public static string LegendToeOrigin => P("牆趾前緣基準 (0, 0)", "Toe front datum (0, 0)", "つま先前端基準 (0, 0)");

    /// <summary>
    /// States the rule He ≤ Ha; both heights have two decimals.
    /// </summary>
    public static string GeoWarnHeExceedsHa(double he, double ha) => P(
        $"有效壩高 He={he:0.00} m 不得大於總壩高 Ha={ha:0.00} m",
        $"Effective dam height He={he:0.00} m must not exceed the total height Ha={ha:0.00} m",
        $"有効堤高 He={he:0.00} m は全堤高 Ha={ha:0.00} m を超えてはなりません");

    /// <summary>
    /// The text requires t1 &gt; 0, so a zero crest thickness also matches this message.
    /// </summary>
    public static string GeoWarnCrestNonPositive(double t1) =>
        P($"壩頂厚 t1={t1:0.00} m 必須大於 0", $"Crest thickness t1={t1:0.00} m must be greater than 0",
            $"天端幅 t1={t1:0.00} m は 0 より大きくする必要があります");

    public static string ToeKeyDepth(double v) => P($"齒深 {v:0.00}", $"Toe key {v:0.00}", $"歯止め深 {v:0.00}");

    /// <summary>
    /// m uses 0.##, so 0.2 prints as "1:0.2" and 0.25 as "1:0.25"; DownstreamSlope follows the same
    /// format.
    /// </summary>
    public static string UpstreamSlope(double m) => P($"上游 1:{m:0.##}", $"Upstream 1:{m:0.##}", $"上流 1:{m:0.##}");

    public static string DownstreamSlope(double m) => P($"下游 1:{m:0.##}", $"Downstream 1:{m:0.##}", $"下流 1:{m:0.##}");

    public static string SpillwaySketchTitle => P("溢洪口橫斷面草圖", "Spillway notch sketch", "水通し断面スケッチ");

    public static string SpillwayBottom(double bottom, double sideSlope) =>
        P($"Bo = {bottom:0.0} m（側坡 1:{sideSlope:0.##}）", $"Bo = {bottom:0.0} m (side slope 1:{sideSlope:0.##})",
            $"Bo = {bottom:0.0} m（側面勾配 1:{sideSlope:0.##}）");

    public static string LegendConcreteDam => P("混凝土壩體", "Concrete dam body", "コンクリート堤体");

    /// <summary>
    /// i uses 0.###, at most three decimals with trailing zeros dropped: 0.01 prints as 0.01.
    /// </summary>
    public static string PlannedSediment(double i) =>
        P($"計畫淤砂 i={i:0.###}", $"Design sediment i={i:0.###}", $"計画堆砂 i={i:0.###}");

    public static string DamUpstreamRight => P("（上游在右）", " (upstream on the right)", "（上流側が右）");

    public static string DamDraftFooter => P(
        "📐 算前即時比例尺寸草圖（調整壩高 Ha、有效壩高 He、頂厚 t1、上下游坡比即時連動；按 F5 檢核四種載重安定）",
        "📐 Live pre-run scale sketch (updates with dam height Ha, effective height He, crest t1 and the upstream/downstream slopes; press F5 to check stability for the four load cases)",
        "📐 計算前の縮尺寸法スケッチ（堤高 Ha、有効堤高 He、天端幅 t1、上下流勾配に連動。F5 で 4 荷重ケースの安定を照査）");

    /// <summary>
    /// "EL." is placed directly before each number with no space, in every pond elevation message.
    /// </summary>
    public static string GeoWarnPondTopBelowBottom(double top, double bottom) => P(
        $"池頂高程 EL.{top:0.00} 必須高於池底高程 EL.{bottom:0.00}",
        $"Top elevation EL.{top:0.00} must be above the bottom elevation EL.{bottom:0.00}",
        $"天端標高 EL.{top:0.00} は池底標高 EL.{bottom:0.00} より高くする必要があります");

    public static string GeoWarnOrificeBelowBottom(double invert, double bottom) => P(
        $"孔口底緣 EL.{invert:0.00} 低於池底 EL.{bottom:0.00}", $"Orifice invert EL.{invert:0.00} is below the pond bottom EL.{bottom:0.00}",
        $"オリフィス下端 EL.{invert:0.00} が池底 EL.{bottom:0.00} より低くなっています");

    public static string GeoWarnOrificeAboveTop(double orificeTop, double top) => P(
        $"孔口頂緣 EL.{orificeTop:0.00} 超出池頂 EL.{top:0.00}", $"Orifice crown EL.{orificeTop:0.00} is above the pond top EL.{top:0.00}",
        $"オリフィス上端 EL.{orificeTop:0.00} が天端 EL.{top:0.00} を超えています");

    public static string GeoWarnOrificeAboveWeir(double invert, double weirCrest) => P(
        $"孔口底緣 EL.{invert:0.00} 高於溢流堰頂 EL.{weirCrest:0.00}",
        $"Orifice invert EL.{invert:0.00} is above the weir crest EL.{weirCrest:0.00}",
        $"オリフィス下端 EL.{invert:0.00} が越流堰天端 EL.{weirCrest:0.00} より高くなっています");

    /// <summary>
    /// Only the crest is printed; the pond bottom and top are named in words, not values.
    /// </summary>
    public static string GeoWarnWeirOutOfRange(double weirCrest) => P(
        $"溢流堰頂 EL.{weirCrest:0.00} 應介於池底與池頂之間",
        $"Weir crest EL.{weirCrest:0.00} should lie between the pond bottom and top",
        $"越流堰天端 EL.{weirCrest:0.00} は池底と天端の間にする必要があります");

    /// <summary>
    /// z and freeboard are both passed in; the subtraction is not done here.
    /// </summary>
    public static string MaxWaterLevel(double z, double freeboard) => P(
        $"▼ 扣出水高上限水位 EL.{z:0.00} m（出水高 {freeboard:0.00} m）",
        $"▼ Max. water level less freeboard EL.{z:0.00} m (freeboard {freeboard:0.00} m)",
        $"▼ 余裕高控除後の上限水位 EL.{z:0.00} m（余裕高 {freeboard:0.00} m）");

    public static string OrificeLabel(double invert, double diameter) => P(
        $"放流孔口 EL.{invert:0.00} m（D={diameter:0.00} m）", $"Outlet orifice EL.{invert:0.00} m (D={diameter:0.00} m)",
        $"放流孔 EL.{invert:0.00} m（D={diameter:0.00} m）");

    public static string WeirLabel(double crest, double length) => P(
        $"溢流堰頂 EL.{crest:0.00} m（堰長 {length:0.00} m）", $"Weir crest EL.{crest:0.00} m (length {length:0.00} m)",
        $"越流堰天端 EL.{crest:0.00} m（堰長 {length:0.00} m）");

    public static string PondDepth(double d) => P($"池深 H = {d:0.00} m", $"Depth H = {d:0.00} m", $"深さ H = {d:0.00} m");

    public static string PondBottomWidth(double w, double length) => P(
        $"池底寬 W = {w:0.0} m（長 L = {length:0.0} m）",
        $"Bottom width W = {w:0.0} m (length L = {length:0.0} m)",
        $"底幅 W = {w:0.0} m（長さ L = {length:0.0} m）");

    public static string PondTop(double z) => P($"池頂 EL.{z:0.00} m", $"Top EL.{z:0.00} m", $"天端 EL.{z:0.00} m");

    public static string PondBottom(double z, double sideSlope) => P(
        $"池底 EL.{z:0.00} m（側坡 1:{sideSlope:0.##}）", $"Bottom EL.{z:0.00} m (side slope 1:{sideSlope:0.##})",
        $"池底 EL.{z:0.00} m（のり勾配 1:{sideSlope:0.##}）");

    public static string LegendPondSummary => P("滯洪池幾何摘要", "Detention pond geometry", "調整池形状の概要");

    /// <summary>
    /// The embedded newline makes a two-line label with the value indented two spaces. N1 adds
    /// group separators from the current culture: 12345.67 prints as 12,345.7 under a culture that
    /// groups with commas.
    /// </summary>
    public static string PondVolumeFull(double v) =>
        P($"滿池幾何容量：\n  {v:N1} m³", $"Full geometric volume:\n  {v:N1} m³", $"満水時容量：\n  {v:N1} m³");

    public static string PondVolumeEffective(double v) =>
        P($"扣出水高有效容量：\n  {v:N1} m³", $"Effective volume:\n  {v:N1} m³", $"有効容量（余裕高控除）：\n  {v:N1} m³");

    /// <summary>
    /// Two lines joined by a newline; both areas use N1 with culture-based grouping.
    /// </summary>
    public static string PondAreas(double bottomArea, double topArea) => P(
        $"池底面積：{bottomArea:N1} m²\n池頂面積：{topArea:N1} m²",
        $"Bottom area: {bottomArea:N1} m²\nTop area: {topArea:N1} m²",
        $"底面積：{bottomArea:N1} m²\n天端面積：{topArea:N1} m²");

    public static string PondDraftFooter => P(
        "📐 算前即時高程與尺寸草圖（直覺核對池底、孔口底緣、溢流堰頂與池頂高程關係；按 F5 執行水理演算）",
        "📐 Live pre-run elevation and dimension sketch (check the bottom, orifice invert, weir crest and top elevations at a glance; press F5 to run the hydraulic routing)",
        "📐 計算前の標高・寸法スケッチ（池底、オリフィス下端、越流堰天端、天端の標高関係を確認。F5 で水理計算を実行）");

    /// <summary>
    /// no is printed after # as passed.
    /// </summary>
    public static string SlopeDefaultName(int no) => P($"邊坡 #{no}", $"Slope #{no}", $"斜面 #{no}");

    /// <summary>
    /// Suffix pattern also used by WallDraftEntry, DamDraftEntry and PondDraftEntry, which add a
    /// kind prefix.
    /// </summary>
    public static string SlopeDraftEntry(string name) =>
        P(name + "（算前即時預覽）", name + " (pre-run preview)", name + "（計算前プレビュー）");

    public static string WallDefaultName(int no) => P($"擋土牆 #{no}", $"Retaining wall #{no}", $"擁壁 #{no}");

    public static string WallDraftEntry(string name) => P("擋土牆：" + name + "（算前尺寸草圖）",
        "Retaining wall: " + name + " (pre-run sketch)", "擁壁：" + name + "（計算前寸法スケッチ）");

    public static string DamDefaultName(int no) => P($"防砂壩 #{no}", $"Check dam #{no}", $"砂防堰堤 #{no}");

    public static string DamDraftEntry(string name) => P("防砂壩：" + name + "（算前尺寸草圖）",
        "Check dam: " + name + " (pre-run sketch)", "砂防堰堤：" + name + "（計算前寸法スケッチ）");

    public static string OutflowPondDefaultName =>
        P("出流管制滯洪池", "Runoff-control detention pond", "流出抑制調整池");

    public static string SwcPondDefaultName(int no) => P($"滯洪沉砂池 #{no}", $"Detention/sediment basin #{no}",
        $"調整池兼沈砂池 #{no}");

    public static string PondDraftEntry(string name) => P("滯洪池：" + name + "（算前高程草圖）",
        "Detention pond: " + name + " (pre-run elevation sketch)", "調整池：" + name + "（計算前標高スケッチ）");

    public static string WallDraftTitle(string name) => P("擋土牆：" + name + "（即時比例尺寸草圖）",
        "Retaining wall: " + name + " (live scale sketch)", "擁壁：" + name + "（縮尺寸法スケッチ）");

    /// <summary>
    /// Messages are joined with "；" in zh and ja and "; " in en, so each message should carry no
    /// trailing punctuation. An empty sequence leaves nothing between the colon and the closing
    /// sentence. messages is enumerated once per variant.
    /// </summary>
    public static string WallDraftDiag(IEnumerable<string> messages) => P(
        "⚠️ 擋土牆基準／尺寸診斷：" + string.Join("；", messages) + "。請核對右側參數後按 F5 計算。",
        "⚠️ Retaining wall datum/dimension check: " + string.Join("; ", messages) + ". Check the parameters on the right, then press F5.",
        "⚠️ 擁壁の基準・寸法診断：" + string.Join("；", messages) + "。右側のパラメータを確認してから F5 で計算してください。");

    /// <summary>
    /// Builds the three variants as locals before a single P call, since each needs an optional
    /// clause.
    /// </summary>
    public static string WallDraftInfo(double height, double baseWidth, double keyDepth, double keyX)
    {
        // The key clause is added only when keyDepth > 0; zero or negative omits it and keyX is
        // then not shown. height 4, baseWidth 3.2, keyDepth 0.5, keyX 1.1 gives "…B = 3.20 m
        // (origin 0,0 at the front of the toe bottom), shear key depth 0.50 m (1.10 m from toe).
        // …" in English.
        var zh = $"📐 即時尺寸草圖：牆高 H = {height:0.00} m、底版總寬 B = {baseWidth:0.00} m（基準原點 0,0 位於牆趾底前緣）"
            + (keyDepth > 0 ? $"、止滑榫深 {keyDepth:0.00} m（距趾 {keyX:0.00} m）" : "") + "。開啟「編輯幾何」可直接拖曳控制點。";
        var en = $"📐 Live sketch: wall height H = {height:0.00} m, total base width B = {baseWidth:0.00} m (origin 0,0 at the front of the toe bottom)"
            + (keyDepth > 0 ? $", shear key depth {keyDepth:0.00} m ({keyX:0.00} m from toe)" : "") + ". Open \"Edit geometry\" to drag the control points.";
        var ja = $"📐 寸法スケッチ：壁高 H = {height:0.00} m、底版全幅 B = {baseWidth:0.00} m（基準原点 0,0 はつま先下端前縁）"
            + (keyDepth > 0 ? $"、突起深 {keyDepth:0.00} m（つま先から {keyX:0.00} m）" : "") + "。「形状編集」で制御点をドラッグできます。";
        return P(zh, en, ja);
    }

    public static string DamDraftTitle(string name) => P("防砂壩：" + name + "（即時比例尺寸草圖）",
        "Check dam: " + name + " (live scale sketch)", "砂防堰堤：" + name + "（縮尺寸法スケッチ）");

    /// <summary>
    /// Same join rules as WallDraftDiag, with the dam wording.
    /// </summary>
    public static string DamDraftDiag(IEnumerable<string> messages) => P(
        "⚠️ 防砂壩尺寸診斷：" + string.Join("；", messages) + "。請修正右側參數後按 F5 計算。",
        "⚠️ Check dam dimension check: " + string.Join("; ", messages) + ". Correct the parameters on the right, then press F5.",
        "⚠️ 砂防堰堤の寸法診断：" + string.Join("；", messages) + "。右側のパラメータを修正してから F5 で計算してください。");

    /// <summary>
    /// All five values have two decimals; Ha, He and Nb are printed independently, so no relation
    /// among them is checked here.
    /// </summary>
    public static string DamDraftInfo(double ha, double he, double nb, double baseLength, double spillwayBottom) => P(
        $"📐 即時尺寸草圖：總壩高 Ha = {ha:0.00} m、有效壩高 He = {he:0.00} m（基礎埋入 Nb = {nb:0.00} m）、壩底寬 L = {baseLength:0.00} m、溢洪口底寬 B₁ = {spillwayBottom:0.00} m。按 F5 執行檢核。",
        $"📐 Live sketch: total dam height Ha = {ha:0.00} m, effective height He = {he:0.00} m (foundation embedment Nb = {nb:0.00} m), base width L = {baseLength:0.00} m, spillway bottom width B₁ = {spillwayBottom:0.00} m. Press F5 to run the checks.",
        $"📐 寸法スケッチ：全堤高 Ha = {ha:0.00} m、有効堤高 He = {he:0.00} m（基礎根入れ Nb = {nb:0.00} m）、堤底幅 L = {baseLength:0.00} m、水通し底幅 B₁ = {spillwayBottom:0.00} m。F5 で照査を実行します。");

    public static string PondDraftTitle(string name) => P("滯洪池：" + name + "（即時高程與尺寸草圖）",
        "Detention pond: " + name + " (live elevation and dimension sketch)", "調整池：" + name + "（標高・寸法スケッチ）");

    /// <summary>
    /// Same join rules as WallDraftDiag, with the pond wording.
    /// </summary>
    public static string PondDraftDiag(IEnumerable<string> messages) => P(
        "⚠️ 滯洪池高程基準診斷：" + string.Join("；", messages) + "。請修正高程關係後按 F5 計算。",
        "⚠️ Detention pond elevation check: " + string.Join("; ", messages) + ". Correct the elevations, then press F5.",
        "⚠️ 調整池の標高診断：" + string.Join("；", messages) + "。標高関係を修正してから F5 で計算してください。");

    /// <summary>
    /// The orifice and weir clauses appear only when their value is present; HasValue guards them,
    /// so a null never reaches the format.
    /// </summary>
    public static string PondDraftInfo(double bottom, double top, double depth, double maxWater, double? orificeInvert, double? weirCrest)
    {
        // bottom 100, top 103.5, depth 3.5, maxWater 103, orificeInvert 100.2, weirCrest null
        // gives "…(depth 3.50 m, max. level less freeboard EL.103.00 m), outlet orifice EL.100.20
        // m." in English, with no weir clause.
        var zh = $"📐 即時高程草圖：池底 EL.{bottom:0.00} m ～ 池頂 EL.{top:0.00} m（池深 {depth:0.00} m，扣出水高上限 EL.{maxWater:0.00} m）"
                 + (orificeInvert.HasValue ? $"、放流孔口 EL.{orificeInvert:0.00} m" : "")
                 + (weirCrest.HasValue ? $"、溢流堰頂 EL.{weirCrest:0.00} m" : "") + "。";
        var en = $"📐 Live elevation sketch: bottom EL.{bottom:0.00} m – top EL.{top:0.00} m (depth {depth:0.00} m, max. level less freeboard EL.{maxWater:0.00} m)"
                 + (orificeInvert.HasValue ? $", outlet orifice EL.{orificeInvert:0.00} m" : "")
                 + (weirCrest.HasValue ? $", weir crest EL.{weirCrest:0.00} m" : "") + ".";
        var ja = $"📐 標高スケッチ：池底 EL.{bottom:0.00} m ～ 天端 EL.{top:0.00} m（深さ {depth:0.00} m、余裕高控除後の上限 EL.{maxWater:0.00} m）"
                 + (orificeInvert.HasValue ? $"、放流孔 EL.{orificeInvert:0.00} m" : "")
                 + (weirCrest.HasValue ? $"、越流堰天端 EL.{weirCrest:0.00} m" : "") + "。";
        return P(zh, en, ja);
    }
}
