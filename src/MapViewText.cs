/*
 * Formats MapView's user-visible text: tool names and hints, measurement readouts, hover and edit
 * status messages, flood titles, colour-bar and legend labels, map callouts and snap hints. Most
 * members pass three fully formatted strings to UiI18n.Pick through P, so all three interpolations
 * run on each call and only one is kept. Properties are expression-bodied, so they check the
 * language setting on every read instead of caching a string. Network group names arrive in
 * Chinese and are translated by NetGroup through the NetGroups table. Case names are routed
 * through CoreText.En or CoreText.Ja for the English and Japanese texts.
 */
#nullable enable

namespace HydroStudio;

/// <summary>底圖地圖頁（<see cref="MapView"/>）的界面文字，依「語言設定」分流。
/// 含頁內工具狀態列、圖例與地圖標籤。</summary>
internal static class MapViewText
{
    /// <summary>
    /// Forwards the texts in Chinese, English, Japanese order; every call below must keep that
    /// argument order or the wrong language appears.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// One table feeds both ToolName and ToolNameZh, so the localized and Chinese names cannot
    /// drift apart. The discard arm gives the browse names to any tool without its own arm.
    /// </summary>
    private static (string Zh, string En, string Ja) ToolNames(MapView.Tool t) => t switch
    {
        MapView.Tool.Distance    => ("量距離", "Measure distance", "距離計測"),
        MapView.Tool.Area        => ("量面積", "Measure area", "面積計測"),
        MapView.Tool.Profile     => ("地形剖面", "Terrain profile", "地形断面"),
        MapView.Tool.DrawPoint   => ("繪製點", "Draw point", "点を描画"),
        MapView.Tool.DrawLine    => ("繪製線", "Draw line", "線を描画"),
        MapView.Tool.DrawPolygon => ("繪製多邊形", "Draw polygon", "多角形を描画"),
        MapView.Tool.RefQuery    => ("查鄰近參考資料", "Nearby reference data", "近傍参照データ"),
        MapView.Tool.BoxSelect   => ("框選多物件", "Box select", "矩形選択"),
        MapView.Tool.FloodProbe  => ("淹水歷線探針", "Flood hydrograph probe", "浸水ハイドログラフプローブ"),
        _                        => ("瀏覽", "Browse", "ブラウズ"),
    };

    /// <summary>工具名稱（依語言設定）。</summary>
    public static string ToolName(MapView.Tool t) { var n = ToolNames(t); return P(n.Zh, n.En, n.Ja); }

    /// <summary>工具中文名稱（內部用）。</summary>
    public static string ToolNameZh(MapView.Tool t) => ToolNames(t).Zh;

    /// <summary>
    /// Any tool without an arm gets an empty string rather than null, so callers can show it
    /// without a null check.
    /// </summary>
    public static string ToolHint(MapView.Tool t) => t switch
    {
        MapView.Tool.Distance => P("量距離：依序點選各點，雙擊或右鍵完成",
            "Measure distance: click points in order; double-click or right-click to finish",
            "距離計測：各点を順にクリックし、ダブルクリックまたは右クリックで完了します"),
        MapView.Tool.Area => P("量面積：依序點選多邊形頂點，雙擊或右鍵完成",
            "Measure area: click the polygon vertices in order; double-click or right-click to finish",
            "面積計測：多角形の頂点を順にクリックし、ダブルクリックまたは右クリックで完了します"),
        MapView.Tool.Profile => P("地形剖面：點選剖面線各點，完成後於下方顯示沿線地面高程",
            "Terrain profile: click the points of the section line; the ground elevation along it is shown below when finished",
            "地形断面：断面線の各点をクリックすると、完了後に線沿いの地盤高を下部に表示します"),
        MapView.Tool.DrawPoint => P("繪製點：點選位置（靠近節點時吸附），再選擇新增元件或移動既有位置",
            "Draw point: click a location (snaps to nearby nodes), then choose to add an element or move an existing location",
            "点を描画：位置をクリック（節点の近くではスナップ）し、要素の追加または既存位置の移動を選択します"),
        MapView.Tool.DrawLine => P("繪製線：起訖點靠近節點時吸附（綠圈），完成後選擇新增管渠、取代路徑或寫入流路長與坡度",
            "Draw line: the start and end points snap to nearby nodes (green circle); when finished, choose to add a conduit, replace a path, or write the flow length and slope",
            "線を描画：始点・終点は節点の近くでスナップします（緑の円）。完了後に管渠の追加、経路の置換、流路長と勾配の書込みを選択します"),
        MapView.Tool.DrawPolygon => P("繪製多邊形：依序點選頂點，完成後選擇寫入面積、取代或新增多邊形",
            "Draw polygon: click the vertices in order; when finished, choose to write the area, replace a polygon, or add a new one",
            "多角形を描画：頂点を順にクリックし、完了後に面積の書込み、多角形の置換または追加を選択します"),
        MapView.Tool.RefQuery => P("查鄰近參考資料：點選工址，列出最近之 Horner 測站與年雨量站、Rm 地名搜尋、耐震規範查表，勾選後寫入專案",
            "Nearby reference data: click the site to list the nearest Horner gauge station and annual rainfall station, search Rm by place name and look up seismic code values; checked items are written to the project",
            "近傍参照データ：工事箇所をクリックすると、最寄りの Horner 観測所と年雨量観測所、Rm の地名検索、耐震基準の表引きを表示し、チェックした項目をプロジェクトへ書き込みます"),
        MapView.Tool.BoxSelect => P("框選多物件：滑鼠左鍵拖曳拉框一次選取多個地圖元件（瀏覽模式下亦可按住 Shift 左鍵拖曳框選）",
            "Box select: drag with the left mouse button to select several map elements at once (in Browse mode, Shift + left-drag also works)",
            "矩形選択：左ボタンでドラッグして複数の地図要素を一度に選択します（ブラウズモードでも Shift + 左ドラッグで選択できます）"),
        MapView.Tool.FloodProbe => P("淹水歷線探針：點擊二維淹水網格任意位置，即時繪製該點水深與流速隨時間變化歷線及峰值指標",
            "Flood hydrograph probe: click anywhere on the 2D flood grid to plot the depth and velocity hydrographs and peak indicators at that point",
            "浸水ハイドログラフプローブ：二次元浸水格子の任意の位置をクリックすると、その点の水深・流速の時間変化とピーク指標を即時に描画します"),
        _ => "",
    };

    /// <summary>
    /// Area is shown in m² and in hectares (a / 10 000), for example a = 25000 gives "Area 25,000.0
    /// m² (2.5 ha)" with the current culture's separators. The 0.#### hectare format drops trailing
    /// zeros.
    /// </summary>
    public static string MeasureArea(double a, double perimeter, double az, bool selfIntersects)
    {
        // The warning is localized here and then placed at the end of whichever template P picks;
        // it is empty when the polygon does not self-intersect.
        var flag = selfIntersects
            ? P("；多邊形自交，面積不可靠", "; the polygon self-intersects, so the area is unreliable",
                "；多角形が自己交差しているため、面積は信頼できません")
            : "";
        return P(
            $"面積 {a:#,0.0} m²（{a / 10_000:0.####} ha）、周長 {perimeter:#,0.00} m、末段方位角 {az:0.0}°{flag}",
            $"Area {a:#,0.0} m² ({a / 10_000:0.####} ha), perimeter {perimeter:#,0.00} m, last-segment azimuth {az:0.0}°{flag}",
            $"面積 {a:#,0.0} m²（{a / 10_000:0.####} ha）、周長 {perimeter:#,0.00} m、最終辺の方位角 {az:0.0}°{flag}");
    }

    /// <summary>
    /// l = 1234.567 and az = 45.04 give "Horizontal distance 1,234.57 m, azimuth 45.0°": grouped
    /// with two decimals for the distance, one decimal for the azimuth.
    /// </summary>
    public static string MeasureDistance(double l, double az) => P(
        $"水平距 {l:#,0.00} m、方位角 {az:0.0}°",
        $"Horizontal distance {l:#,0.00} m, azimuth {az:0.0}°",
        $"水平距離 {l:#,0.00} m、方位角 {az:0.0}°");

    /// <summary>
    /// segments is printed as given. lastSeg and az describe only the final segment, while l is the
    /// whole length.
    /// </summary>
    public static string MeasurePolyline(double l, int segments, double lastSeg, double az) => P(
        $"折線總長 {l:#,0.00} m（{segments} 段；末段 {lastSeg:#,0.00} m、方位角 {az:0.0}°）",
        $"Polyline total {l:#,0.00} m ({segments} segments; last segment {lastSeg:#,0.00} m, azimuth {az:0.0}°)",
        $"折れ線総延長 {l:#,0.00} m（{segments} 区間、最終区間 {lastSeg:#,0.00} m、方位角 {az:0.0}°）");

    /// <summary>
    /// Starts with a separator so it can be appended to a measurement readout. slopePct is already
    /// a percentage: 2.5 prints as "2.50 %".
    /// </summary>
    public static string MeasureElevSuffix(double z0, double z1, double slopePct) => P(
        $"；起點地面 {z0:0.00} m、終點 {z1:0.00} m、平均坡度 {slopePct:0.00} %",
        $"; ground {z0:0.00} m at the start, {z1:0.00} m at the end, mean slope {slopePct:0.00} %",
        $"；始点の地盤高 {z0:0.00} m、終点 {z1:0.00} m、平均勾配 {slopePct:0.00} %");

    // 狀態列提示
    public static string HoverBoxSelect => P("　｜拖曳拉框選取多個地圖元件（按住 Shift 可累加選取，右鍵開啟快顯選單）",
        "  | Drag a box to select several map elements (hold Shift to add to the selection; right-click for the context menu)",
        "　｜ドラッグで枠を描いて複数の地図要素を選択（Shift で追加選択、右クリックでコンテキストメニュー）");
    /// <summary>
    /// This hint offers the probe, while HoverFloodProbeNoData tells the user to run a calculation
    /// with 2D flooding before any grid can be queried.
    /// </summary>
    public static string HoverFloodProbeReady => P("　｜🌊 淹水歷線探針：點擊任意網格位置即時查詢水深與流速時間序列曲線",
        "  | 🌊 Flood hydrograph probe: click any grid location to query the depth and velocity time series",
        "　｜🌊 浸水ハイドログラフプローブ：任意の格子位置をクリックすると水深・流速の時系列を即時に表示します");
    public static string HoverFloodProbeNoData => P("　｜🌊 淹水歷線探針：請先執行含二維淹水之計算（F5）以載入淹水時變網格",
        "  | 🌊 Flood hydrograph probe: first run a calculation that includes 2D flooding (F5) to load the time-varying flood grid",
        "　｜🌊 浸水ハイドログラフプローブ：先に二次元浸水を含む計算（F5）を実行し、時系列の浸水格子を読み込んでください");
    /// <summary>
    /// label is inserted untranslated; the Snap* methods further down build such labels.
    /// </summary>
    public static string HoverSnap(string label) => P($"　｜吸附 {label}",
        $"  | Snap: {label}", $"　｜スナップ：{label}");
    /// <summary>
    /// toolName is inserted as given, so it should already be localized, for example by ToolName.
    /// </summary>
    public static string HoverStartNew(string toolName) => P($"　｜點選開始新的{toolName}",
        $"  | Click to start over ({toolName})", $"　｜クリックで{toolName}を新規開始");
    public static string HoverSketchKeys => P("　｜雙擊或右鍵完成、Backspace 刪除上一點、Esc 取消",
        "  | Double-click or right-click to finish, Backspace removes the last point, Esc cancels",
        "　｜ダブルクリックまたは右クリックで完了、Backspace で直前の点を削除、Esc で取消");
    /// <summary>
    /// Takes a float ground elevation, unlike HoverEstElev, which takes a double estimate; both
    /// print two decimals.
    /// </summary>
    public static string HoverGround(float z) => P($"　地面 {z:0.00} m", $"  ground {z:0.00} m", $"　地盤 {z:0.00} m");
    public static string HoverEstElev(double z) => P($"　推估高程 {z:0.00} m",
        $"  est. elevation {z:0.00} m", $"　推定標高 {z:0.00} m");
    /// <summary>
    /// Converts metres to centimetres and uses a positive;negative;zero section format. v = 0.034
    /// gives "+3.4 cm", v = -0.012 gives "-1.2 cm" and v = 0 gives "0.0 cm".
    /// </summary>
    public static string HoverDepthDiff(float v) => P($"　水深差 {v * 100f:+0.0;-0.0;0.0} cm",
        $"  depth diff. {v * 100f:+0.0;-0.0;0.0} cm", $"　水深差 {v * 100f:+0.0;-0.0;0.0} cm");
    public static string HoverMaxSpeed(float v) => P($"　最大流速 {v:0.00} m/s",
        $"  max velocity {v:0.00} m/s", $"　最大流速 {v:0.00} m/s");
    /// <summary>
    /// Depth is shown to the millimetre (three decimals), finer than the other hover values.
    /// </summary>
    public static string HoverDepth(float v) => P($"　水深 {v:0.000} m", $"  depth {v:0.000} m", $"　水深 {v:0.000} m");
    /// <summary>
    /// n is printed as an integer and s as a percentage with two decimals. label and className are
    /// inserted untranslated.
    /// </summary>
    public static string HoverSlopeCell(string label, int n, double s, string className) => P(
        $"　坵塊 {label}：n = {n}、S = {s:0.00}%（{className}）",
        $"  Slope cell {label}: n = {n}, S = {s:0.00}% ({className})",
        $"　区画 {label}：n = {n}、S = {s:0.00}%（{className}）");
    /// <summary>
    /// NetGroup has already localized the group, so the three templates differ only in their
    /// leading spacing; id is never translated.
    /// </summary>
    public static string HoverNetItem(string group, string id) =>
        P($"　{NetGroup(group)} {id}", $"  {NetGroup(group)} {id}", $"　{NetGroup(group)} {id}");

    /// <summary>
    /// Starts with a colon so it follows an element label. maxDepth 1.234, overflow 12.34 and
    /// floodMin 15.6 with the other values null give ": max depth 1.23 m, overflow 12.3 m³ (16
    /// min)".
    /// </summary>
    public static string HoverNodeResult(double maxDepth, double? maxVol, double? inletPk, double? overflow, double floodMin)
    {
        // Each nullable value adds its fragment only when it has a value; a null leaves an empty
        // string, and the separator goes with it.
        var vol = maxVol.HasValue ? P($"、最大蓄水 {maxVol.Value:0.0} m³", $", max storage {maxVol.Value:0.0} m³", $"、最大貯留量 {maxVol.Value:0.0} m³") : "";
        var inletq = inletPk.HasValue ? P($"、進水口尖峰截流 {inletPk.Value:0.000} cms", $", inlet peak capture {inletPk.Value:0.000} cms", $"、流入口ピーク取込量 {inletPk.Value:0.000} cms") : "";
        // floodMin is printed only inside the overflow fragment, so it is ignored when overflow is
        // null.
        var ov = overflow.HasValue ? P($"、溢流 {overflow.Value:0.0} m³（{floodMin:0} 分）", $", overflow {overflow.Value:0.0} m³ ({floodMin:0} min)", $"、溢水 {overflow.Value:0.0} m³（{floodMin:0} 分）") : "";
        return P($"：最大水深 {maxDepth:0.00} m{vol}{inletq}{ov}",
            $": max depth {maxDepth:0.00} m{vol}{inletq}{ov}",
            $"：最大水深 {maxDepth:0.00} m{vol}{inletq}{ov}");
    }

    /// <summary>
    /// ratio is taken as given, not computed from maxQ and qFull. 0.45, 0.3, 1.5 and surchMin 12.4
    /// give ": max flow 0.450 cms (full-pipe 0.300, flow ratio 1.50), surcharged 12 min".
    /// </summary>
    public static string HoverLinkResult(double maxQ, double qFull, double ratio, double? surchMin)
    {
        var surch = surchMin.HasValue ? P($"、超載 {surchMin.Value:0} 分", $", surcharged {surchMin.Value:0} min", $"、サーチャージ {surchMin.Value:0} 分") : "";
        return P($"：最大流量 {maxQ:0.000} cms（滿管 {qFull:0.000}，流量比 {ratio:0.00}）{surch}",
            $": max flow {maxQ:0.000} cms (full-pipe {qFull:0.000}, flow ratio {ratio:0.00}){surch}",
            $"：最大流量 {maxQ:0.000} cms（満管 {qFull:0.000}、流量比 {ratio:0.00}）{surch}");
    }

    /// <summary>
    /// Volume passed is rounded to 0.1 m³, while flow keeps three decimals.
    /// </summary>
    public static string HoverRegResult(double maxQ, double volume) => P(
        $"：最大流量 {maxQ:0.000} cms、通過 {volume:0.0} m³",
        $": max flow {maxQ:0.000} cms, volume passed {volume:0.0} m³",
        $"：最大流量 {maxQ:0.000} cms、通過量 {volume:0.0} m³");

    /// <summary>
    /// Begins with a separator rather than a colon, so it can only extend another result fragment;
    /// onMin rounds to whole minutes.
    /// </summary>
    public static string HoverPumpRun(int starts, double onMin) => P(
        $"、啟動 {starts} 次、運轉 {onMin:0} 分", $", {starts} starts, running {onMin:0} min",
        $"、起動 {starts} 回、運転 {onMin:0} 分");

    /// <summary>
    /// Single-setting and range variants use the same two-decimal format; the range form uses a
    /// different dash or tilde in each language.
    /// </summary>
    public static string HoverRegSetting(double s) => P($"、設定 {s:0.00}", $", setting {s:0.00}", $"、設定値 {s:0.00}");
    public static string HoverRegSettingRange(double sMin, double sMax) => P(
        $"、設定 {sMin:0.00}～{sMax:0.00}", $", setting {sMin:0.00}–{sMax:0.00}", $"、設定値 {sMin:0.00}～{sMax:0.00}");

    /// <summary>
    /// When isPoint is true, pointNo is ignored and only the drag hint is shown. Otherwise the
    /// vertex number is shown along with the right-click delete hint.
    /// </summary>
    public static string HoverEditVertex(string label, bool isPoint, int pointNo, bool isSet)
    {
        // The elevation note is added to both the point and vertex forms whenever isSet is true.
        var pl = isSet ? P("；高程於參數面板表格修改", "; edit elevations in the parameter panel table", "；標高はパラメータパネルの表で修正します") : "";
        return isPoint
            ? P($"　｜{label}（拖曳移動）{pl}", $"  | {label} (drag to move){pl}", $"　｜{label}（ドラッグで移動）{pl}")
            : P($"　｜{label} 第 {pointNo} 點（拖曳移動、右鍵刪除）{pl}", $"  | {label} point {pointNo} (drag to move, right-click to delete){pl}", $"　｜{label} 第 {pointNo} 点（ドラッグで移動、右クリックで削除）{pl}");
    }

    public static string HoverEditEdge(string label) => P($"　｜{label} 邊線（雙擊插入頂點）",
        $"  | {label} edge (double-click to insert a vertex)", $"　｜{label} の辺（ダブルクリックで頂点を挿入）");
    public static string HoverEditHelp => P("　｜編輯幾何：拖曳頂點移動、雙擊邊線插入、右鍵刪除",
        "  | Edit geometry: drag a vertex to move it, double-click an edge to insert one, right-click to delete",
        "　｜ジオメトリ編集：頂点をドラッグで移動、辺をダブルクリックで挿入、右クリックで削除");

    // 狀態列編輯提示
    public static string EditMoving(string label, bool isPoint, int pointNo, double x, double y) => isPoint
        ? P($"移動 {label}：E {x:0.00}　N {y:0.00}", $"Moving {label}: E {x:0.00}  N {y:0.00}", $"移動中 {label}：E {x:0.00}　N {y:0.00}")
        : P($"移動 {label} 第 {pointNo} 點：E {x:0.00}　N {y:0.00}", $"Moving {label} point {pointNo}: E {x:0.00}  N {y:0.00}", $"移動中 {label} 第 {pointNo} 点：E {x:0.00}　N {y:0.00}");
    /// <summary>
    /// Pairs with EditMinPoints: one refuses to delete a location point, the other a vertex that
    /// would leave too few points.
    /// </summary>
    public static string EditCannotDeletePoint(string label) => P(
        $"{label} 為位置點，不可刪除（刪除元件請用參數面板）",
        $"{label} is a location point and cannot be deleted (delete the element in the parameter panel)",
        $"{label} は位置点のため削除できません（要素の削除はパラメータパネルで行ってください）");
    /// <summary>
    /// min comes from the caller; the text only reports it.
    /// </summary>
    public static string EditMinPoints(string label, int min) => P(
        $"{label} 至少需 {min} 點，無法再刪除", $"{label} needs at least {min} points; no more can be deleted",
        $"{label} には少なくとも {min} 点が必要なため、これ以上削除できません");

    // 整體動作
    public static string BoxSelecting(double w, double h) => P(
        $"⬚ 框選範圍：{w:0.0} × {h:0.0} m（放開滑鼠選取框內所有元件）",
        $"⬚ Selection box: {w:0.0} × {h:0.0} m (release the mouse to select every element inside)",
        $"⬚ 選択範囲：{w:0.0} × {h:0.0} m（マウスを離すと枠内のすべての要素を選択）");

    // 動畫底層資訊（語句已內含單位與起訖時間）
    public static string SimHoursRange(double fromH, double toH) => P(
        $"模擬第 {fromH:0.00}～{toH:0.00} 小時", $"Simulation hours {fromH:0.00}–{toH:0.00}", $"計算 {fromH:0.00}～{toH:0.00} 時間目");

    // 動畫底層資訊
    public static string StormHourFrame(double hour, double frame, int frames) => P(
        $"暴雨第 {hour:0.00} 小時（影格 {frame:0}／{frames}）",
        $"Storm hour {hour:0.00} (frame {frame:0}/{frames})",
        $"降雨開始から {hour:0.00} 時間（フレーム {frame:0}／{frames}）");

    /// <summary>
    /// The Chinese template uses caseName unchanged; English and Japanese pass it through
    /// CoreText.En or CoreText.Ja.
    /// </summary>
    public static string FloodTitleFrame(string caseName, double hour) => P(
        $"{caseName}　淹水深度　暴雨第 {hour:0.00} 小時",
        $"{CoreText.En(caseName)}  Flood depth  storm hour {hour:0.00}",
        $"{CoreText.Ja(caseName)}　浸水深　降雨開始から {hour:0.00} 時間");
    /// <summary>
    /// Stands in for a difference title when the result would be the baseline compared with itself.
    /// </summary>
    public static string FloodTitleDiffZero => P("開發前（基準）之差值為 0",
        "Difference from pre-development (baseline) is 0", "開発前（基準）との差は 0 です");
    /// <summary>
    /// Both case names are translated separately for English and Japanese; the subtraction order is
    /// case minus base.
    /// </summary>
    public static string FloodTitleDiff(string caseName, string baseName) => P(
        $"最大水深差（{caseName} − {baseName}）", $"Max depth difference ({CoreText.En(caseName)} − {CoreText.En(baseName)})",
        $"最大水深差（{CoreText.Ja(caseName)} − {CoreText.Ja(baseName)}）");
    public static string FloodTitleSpeed(string caseName) => P(caseName + "　最大流速",
        CoreText.En(caseName) + "  Max velocity", CoreText.Ja(caseName) + "　最大流速");
    public static string FloodTitleMaxDepth(string caseName) => P(caseName + "　最大淹水深度",
        CoreText.En(caseName) + "  Max flood depth", CoreText.Ja(caseName) + "　最大浸水深");

    public static string TitleBasemap => P("底圖", "Basemap", "背景地図");
    public static string TitleTerrain => P("地形與集水區", "Terrain and watershed", "地形と集水域");
    /// <summary>
    /// The bracketed section names [terrain] and [flood2d] stay literal in every language.
    /// </summary>
    public static string NoMapData => P(
        "（專案無地形或二維淹水資料：需 [terrain] 或 [flood2d]；可開啟底圖或加入疊圖後量測與繪製）",
        "(The project has no terrain or 2D flood data: [terrain] or [flood2d] is required. You can turn on a basemap or add an overlay to measure and draw.)",
        "（プロジェクトに地形または二次元浸水データがありません：[terrain] または [flood2d] が必要です。背景地図を表示するかオーバーレイを追加すれば計測・描画できます）");
    public static string GridNorth => P("座標北", "Grid north", "座標北");
    /// <summary>
    /// The English variant starts with a space so it can follow a source name, while the Chinese
    /// and Japanese use full-width brackets.
    /// </summary>
    public static string OfflineNoCache => P("（無法連線：本來源不提供離線使用）", " (cannot connect: this source does not allow offline use)", "（接続できません：このソースはオフライン利用に対応していません）");
    public static string OfflineCached => P("（離線：顯示快取圖磚）", " (offline: showing cached tiles)", "（オフライン：キャッシュ済みタイルを表示）");

    // 顏色尺數值標籤
    public static string ColorbarDiff => P("與開發前差值 (cm)", "Diff. from pre-dev. (cm)", "開発前との差 (cm)");
    /// <summary>
    /// tol is a fraction converted to centimetres: 0.05 gives "+5" and 0.025 gives "+2.5", since
    /// 0.# drops a zero decimal.
    /// </summary>
    public static string ColorbarThreshold(double tol) => P($"門檻 +{tol * 100:0.#}",
        $"Threshold +{tol * 100:0.#}", $"しきい値 +{tol * 100:0.#}");
    public static string ColorbarSpeed => P("最大流速 (m/s)", "Max velocity (m/s)", "最大流速 (m/s)");
    public static string ColorbarDepth => P("淹水深 (m)", "Flood depth (m)", "浸水深 (m)");
    /// <summary>
    /// 0.0# keeps one to two decimals: 2 gives "2.0" and 1.25 gives "1.25".
    /// </summary>
    public static string ColorbarAbove(double lo) => P($"{lo:0.0#} 以上", $"≥ {lo:0.0#}", $"{lo:0.0#} 以上");
    public static string RatioBelow05 => P("流量比 < 0.5", "Q/Qfull < 0.5", "流量比 < 0.5");
    /// <summary>
    /// Pairs with RatioBelow05 as the ends of the flow-ratio scale.
    /// </summary>
    public static string RatioSurcharged => P("≥ 1.0（超過滿管）", "≥ 1.0 (above full-pipe)", "≥ 1.0（満管超過）");

    // 圖例項目
    public static string LegendConduitClass(string cls) => P("管渠 " + cls, "Conduit " + cls, "管渠 " + cls);
    public static string LegendSite => P("基地範圍", "Site boundary", "敷地範囲");
    public static string LegendPad => P("整地平台", "Graded pad", "造成平場");
    public static string LegendWatershed => P("集水區界", "Watershed boundary", "集水域界");
    public static string LegendLongestPath => P("最長流路", "Longest flow path", "最長流路");
    public static string LegendContours => P("等高線（粗線每 5 條）", "Contours (every 5th bold)", "等高線（5 本ごとに太線）");
    public static string LegendExistingBuildings => P("既有建物", "Existing buildings", "既存建物");
    public static string LegendNewBuildings => P("開發後新建建物", "New post-development buildings", "開発後の新築建物");
    public static string LegendDrainConduits => P("排水管渠", "Drainage conduits", "排水管渠");
    public static string LegendOverflowManholes => P("溢流人孔（紅）", "Overflowing manholes (red)", "溢水マンホール（赤）");
    public static string LegendStorage => P("蓄水池", "Storage unit", "貯留施設");
    public static string LegendPump => P("抽水機", "Pump", "ポンプ");
    public static string LegendOrificeGate => P("孔口（閘門）", "Orifice (gate)", "オリフィス（ゲート）");
    public static string LegendWeir => P("堰", "Weir", "堰");
    public static string LegendOutlet => P("出流設施", "Outlet structure", "放流施設");
    public static string LegendEditable => P("可編輯幾何（拖曳頂點）", "Editable geometry (drag vertices)", "編集可能なジオメトリ（頂点をドラッグ）");
    public static string LegendOverlay(string name) => P("疊圖 " + name, "Overlay " + name, "オーバーレイ " + name);

    // 地圖標籤
    public static string LabelOutlet => P("出口", "Outlet", "出口");
    public static string LabelDetentionPond => P("滯洪池", "Detention pond", "調整池");
    /// <summary>
    /// The overflow part appears only when overflow has a value, so a node without overflow shows
    /// just its id and depth.
    /// </summary>
    public static string CalloutNode(string id, double depth, double? overflow) =>
        P($"{id}　水深 {depth:0.00} m{(overflow.HasValue ? $"　溢流 {overflow.Value:0.0} m³" : "")}",
          $"{id}  depth {depth:0.00} m{(overflow.HasValue ? $"  overflow {overflow.Value:0.0} m³" : "")}",
          $"{id}　水深 {depth:0.00} m{(overflow.HasValue ? $"　溢水 {overflow.Value:0.0} m³" : "")}");
    public static string NodeBadge(string id) => P("節點 " + id, "Node " + id, "節点 " + id);
    public static string ProblemLocateBadge => P("問題構件定位", "Problem element", "問題箇所");
    /// <summary>
    /// max_vel stays literal in every language.
    /// </summary>
    public static string ParticleCaption => P(
        "流速粒子：最大流速場示意（各格取最大流速發生時之流速向量 max_vel，非時變流況）",
        "Velocity particles: schematic of the maximum velocity field (each cell uses its velocity vector at the time of maximum speed, max_vel; not a time-varying flow)",
        "流速パーティクル：最大流速場の模式表示（各格子で最大流速発生時の流速ベクトル max_vel を使用、時間変化する流況ではありません）");

    // 滑鼠吸附提示（語句已內含元件名與序號）
    public static string SnapLinkEnd(string group, string id) => P(NetGroup(group) + " " + id + " 端點", NetGroup(group) + " " + id + " endpoint", NetGroup(group) + " " + id + " 端点");
    /// <summary>
    /// no is printed as given; this method does not decide whether numbering starts at 0 or 1.
    /// </summary>
    public static string SnapLinkVertex(string group, string id, int no) => P($"{NetGroup(group)} {id} 第 {no} 頂點", $"{NetGroup(group)} {id} vertex {no}", $"{NetGroup(group)} {id} 第 {no} 頂点");
    public static string SnapOverlayEnd(string name) => P("疊圖 " + name + " 端點", "Overlay " + name + " endpoint", "オーバーレイ " + name + " 端点");
    public static string SnapOverlayVertex(string name) => P("疊圖 " + name + " 頂點", "Overlay " + name + " vertex", "オーバーレイ " + name + " 頂点");
    public static string SnapWatershedVertex => P("集水區界 頂點", "Watershed boundary vertex", "集水域界 頂点");

    /// <summary>
    /// Translates a Chinese network group name into the current language. For Chinese it returns
    /// the input unchanged; for English or Japanese it looks the name up in NetGroups. For example,
    /// "人孔" becomes "Manhole" in English.
    /// </summary>
    public static string NetGroup(string group)
    {
        // The input is already Chinese, so no lookup is needed.
        if (UiI18n.IsZh) return group;
        // Matches only by exact equality, so "側溝" and "側溝節點" cannot be confused. Any language that
        // is not English gets the Japanese entry.
        foreach (var (zh, en, ja) in NetGroups)
            if (zh == group) return UiI18n.IsEn ? en : ja;
        // An unknown group is returned in Chinese rather than failing, whatever the language.
        return group;
    }

    /// <summary>
    /// Keyed by the Chinese name; each tuple keeps the same Chinese, English, Japanese order as P.
    /// </summary>
    private static readonly (string Zh, string En, string Ja)[] NetGroups =
    {
        ("人孔", "Manhole", "マンホール"), ("蓄水池", "Storage unit", "貯留施設"),
        ("自由出水口", "Free outfall", "自由放流口"), ("定水位出水口", "Fixed-stage outfall", "定水位放流口"),
        ("地表節點", "Surface node", "地表節点"), ("側溝節點", "Gutter node", "側溝節点"),
        ("側溝出口（地表）", "Gutter outlet (surface)", "側溝出口（地表）"),
        ("管渠", "Conduit", "管渠"), ("明溝", "Open channel", "開水路"),
        ("涵管", "Culvert", "カルバート"), ("側溝", "Roadside gutter", "側溝"),
        ("孔口", "Orifice", "オリフィス"), ("堰", "Weir", "堰"), ("抽水機", "Pump", "ポンプ"),
        ("出流設施", "Outlet structure", "放流施設"),
    };
}
