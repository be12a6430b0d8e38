/*
 * Builds the map-tool, map-view, flood-probe and slope-section UI strings in Traditional Chinese,
 * English and Japanese. Each member hands its three variants through the private helper P to
 * UiI18n.Pick and returns whatever that call returns. Properties and methods are expression-bodied
 * or rebuilt per call, so nothing is cached and the result is recomputed on every access. Methods
 * with parameters splice names, counts and measured values into the sentence, and drop an optional
 * fragment when its input is null, empty, zero or false. SelectionSource is the one member that
 * translates an incoming Chinese string, by looking it up in the fixed SelectionSources table
 * instead of receiving all three forms from its caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using HydroStudio.Controls;

namespace HydroStudio
{
    /// <summary>
    /// MapTool 相關 UI 字串之三語入口（台灣繁體中文 / English / 日本語）。
    ///
    /// 守則：
    ///  1. 集中於一處，行內以 P(zh, en, ja) 直接給出三語（MapTool 與 MapView 的字串散在多檔、且狀態列／
    ///     Tooltip／圖表標籤為動態字串，集中於此較分散改寫安全）；
    ///  2. 中文字面值逐字保留；
    ///  3. 產品／縮寫保留原樣不譯：CSV、DEM、TWD97 TM2、GeoTIFF、PNG、Ctrl+S、Ctrl+Z、Delete、Esc、
    ///     Shift、Backspace、Alt。
    /// </summary>
    internal static class MapToolText
    {
        /// <summary>
        /// Every member funnels through here, so all three arguments are always evaluated before
        /// Pick runs. Any formatting, Substring or CoreText call inside an argument therefore
        /// executes even when only one language is shown, and an exception in any one variant stops
        /// the whole member.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>狀態列／清單之頓號分隔（中：、；英：", "；日：、）。</summary>
        public static string ListSep => P("、", ", ", "、");

        /// <summary>
        /// Placeholder for a value that has never been entered; AreaTargetDetail substitutes it
        /// when the old value is null.
        /// </summary>
        public static string Blank => P("未填", "blank", "未入力");

        /// <summary>對話框之確定／取消／關閉按鈕。</summary>
        public static string Ok => P("確定", "OK", "OK");
        /// <summary>
        /// Cancel and Close are separate words so that a dialog can label a dismiss button either
        /// way without reusing Ok.
        /// </summary>
        public static string Cancel => P("取消", "Cancel", "キャンセル");
        public static string Close => P("關閉", "Close", "閉じる");

        // ---------- 多選／框選 ----------

        /// <summary>選取工具列按鈕與瀏覽提示共用：左鍵拖曳矩形框選、Shift 加選。</summary>
        public static string BoxSelectTip => P("左鍵拖曳矩形框選多個地圖元件（人孔、管段、集水區、分區等），按住 Shift 加選；支援開啟橫向屬性總表批次編輯或批次刪除",
            "Drag with the left button to box-select several map elements (manholes, conduits, catchments, zones, etc.); hold Shift to add. The selection can be batch-edited in the horizontal attribute table or batch-deleted",
            "左ボタンでドラッグして複数の地図要素（マンホール、管渠、集水区、区域など）を矩形選択します。Shift で追加選択。横方向の属性一覧表での一括編集・一括削除に対応します");

        // ---------- 淹水歷線探針工具（FloodProbeTool） ----------

        /// <summary>
        /// 「查詢淹水過程」按鈕與瀏覽提示共用。
        /// </summary>
        public static string FloodProbeTip => P("點選地圖任意座標即時查詢二維淹水逐時水深 h(t) 與流速 v(t) 時間序列曲線、最大水深、達峰時間與涉水危險度（瀏覽模式下按 Alt+左鍵或右鍵選單亦可）",
            "Click any point on the map to query the 2D flood depth h(t) and velocity v(t) time series, maximum depth, time to peak and wading hazard (in Browse mode, Alt + left-click or the context menu also works)",
            "地図上の任意の座標をクリックすると、二次元浸水の水深 h(t) と流速 v(t) の時系列、最大水深、ピーク到達時刻、歩行危険度を即時に表示します（ブラウズモードでは Alt + 左クリックまたは右クリックメニューでも可）");

        // ---------- 專案座標系（ApplyProjectCrs） ----------

        public static string CrsInvalid(string code, string label, string error)
            => P($"專案座標系「{code}」無效，底圖沿用 {label}：{error}",
                 $"Project CRS \"{code}\" is invalid; the basemap keeps {label}: {error}",
                 $"プロジェクトの座標参照系「{code}」が無効なため、背景地図は {label} のままです：{error}");

        /// <summary>「當地橫麥卡托」選系按鈕與狀態。</summary>
        public static string LocalTm => P("當地橫麥卡托", "Local TM", "ローカル TM");

        /// <summary>
        /// determined chooses between the confident label and the "not determined, using this code
        /// for now" label; the same code string appears in both forms, so the caller passes the
        /// zone it actually fell back to.
        /// </summary>
        public static string CrsAutoButton(string code, bool determined)
            => determined
                ? P("自動選系 " + code, "Auto " + code, "自動選定 " + code)
                : P("自動選系未能判定（暫用 " + code + "）", "Auto not determined (" + code + " for now)",
                    "自動選定できず（暫定 " + code + "）");

        /// <summary>
        /// basis and notices must both be non-null: basis.Length and notices.Count are read without
        /// a null check.
        /// </summary>
        public static string CrsAutoTip(string label, string basis, IReadOnlyList<string> notices)
        {
            // An empty basis adds nothing, so the tooltip does not gain a blank line; a non-empty
            // basis starts on its own line.
            string basisLine = basis.Length > 0 ? "\n" + basis : "";
            // Each notice gets its own line in list order; for example two notices "a" and "b"
            // become "\na\nb" and are inserted before the closing "click to change" line.
            string noticeLines = notices.Count > 0 ? "\n" + string.Join("\n", notices) : "";
            // The EPSG range 6669–6687 and the JPRCS_AUTO tag are literal text identical in all
            // three variants; nothing in this class checks a code against that range.
            return P($"專案座標系：依工址自動選系（JPRCS_AUTO）→ {label}{basisLine}{noticeLines}\n點選以變更（可指定 EPSG:6669～6687 之一系）",
                     $"Project CRS: auto-selected from the site (JPRCS_AUTO) → {label}{basisLine}{noticeLines}\nClick to change it (you can specify one zone, EPSG:6669–6687)",
                     $"プロジェクトの座標参照系：敷地から自動選定（JPRCS_AUTO）→ {label}{basisLine}{noticeLines}\nクリックして変更（EPSG:6669～6687 のいずれかの系を指定できます）");
        }

        /// <summary>
        /// title is inserted as given in every language, so a caller that wants it translated must
        /// translate it before calling.
        /// </summary>
        public static string CrsAutoFallback(string title)
            => P("專案座標系：" + title + "（座標系按鈕可指定）", "Project CRS: " + title + " (use the CRS button to specify it)",
                 "プロジェクトの座標参照系：" + title + "（座標系ボタンで指定できます）");

        /// <summary>
        /// 座標系按鈕與狀態列的顯示。內部座標一律為公尺；原登錄單位非公尺時於此說明，
        /// 避免使用者誤以為換算失效。
        /// </summary>
        public static string CrsButtonTip(string label, string unit)
        {
            // Only the exact, case-sensitive string "m" suppresses the unit note; "M", "metre" or
            // an empty string all produce the note. A null unit also produces the note and leaves
            // a gap where the unit name would be.
            string unitNote = unit == "m"
                ? ""
                : P("（原登錄單位 " + unit + "；內部座標公尺）", " (registered unit " + unit + "; internal coordinates in metres)", "（登録単位 " + unit + "、内部座標はメートル）");
            // The unit note sits between the label and the newline, so the first line reads "label
            // (registered unit …; internal coordinates in metres)" and the second line holds the
            // click hint.
            return P("專案座標系：" + label + unitNote + "\n點選以變更（依基地經緯度推薦、搜尋 EPSG 代碼，或建立當地橫麥卡托）",
                     "Project CRS: " + label + unitNote + "\nClick to change it (recommend from the site longitude/latitude, search by EPSG code, or create a local Transverse Mercator)",
                     "プロジェクトの座標参照系：" + label + unitNote + "\nクリックして変更（敷地の経緯度から推奨、EPSG コードで検索、またはローカル横メルカトルを作成）");
        }

        /// <summary>底圖偏好為 NLSC、但專案座標系不在臺灣範圍時，自動改用 OpenStreetMap 之說明。</summary>
        public static string NlscSwitchedToOsm(string label)
            => P($"專案座標系為 {label}：國土測繪中心底圖僅涵蓋臺灣，已改用 OpenStreetMap",
                 $"The project CRS is {label}: the National Land Surveying and Mapping Center ({"國土測繪中心"}) basemap covers Taiwan only, so OpenStreetMap is used instead",
                 $"プロジェクトの座標参照系は {label} です。『{"國土測繪中心"}』の背景地図は台湾のみ対応のため、OpenStreetMap に切り替えました");

        /// <summary>
        /// error is appended verbatim after the colon, with no trimming or translation.
        /// </summary>
        public static string WriteCrsFailed(string error)
            => P("寫入專案座標系失敗：" + error, "Failed to write the project CRS: " + error,
                 "プロジェクトの座標参照系を書き込めませんでした：" + error);

        /// <summary>
        /// Short noun phrase used as an undo label rather than a full sentence.
        /// </summary>
        public static string UndoCrs => P("專案座標系", "Project CRS", "プロジェクトの座標参照系");

        /// <summary>
        /// The sentence states that existing coordinates are not converted; if CRS assignment ever
        /// starts reprojecting data, all three variants need the new wording.
        /// </summary>
        public static string CrsSet(string label)
            => P("專案座標系已設為 " + label + "（既有座標不換算；Ctrl+S 儲存、F5 重算後輸出檔依此標示）",
                 "Project CRS set to " + label + " (existing coordinates are not converted; after saving with Ctrl+S and recalculating with F5, output files are labelled accordingly)",
                 "プロジェクトの座標参照系を " + label + " に設定しました（既存座標は換算しません。Ctrl+S で保存し F5 で再計算すると、出力ファイルにこの座標系が表示されます）");

        // ---------- 底圖疊圖（ApplyBasemap／CustomTilesDialog） ----------

        public static string BasemapPhoto => P("正射影像", "Orthophoto (正射影像)", "オルソ画像");
        /// <summary>
        /// BasemapCustom and CustomTilesTitle carry the same wording but are separate members, so
        /// they can diverge without affecting each other.
        /// </summary>
        public static string BasemapCustom => P("自訂 XYZ 圖磚", "Custom XYZ tiles", "カスタム XYZ タイル");
        /// <summary>
        /// The English and Orthophoto variants keep the Chinese product name in parentheses so
        /// English users can match it to the provider's own labelling.
        /// </summary>
        public static string BasemapEmap => P("通用版電子地圖", "Taiwan e-Map (通用版電子地圖)", "通用版電子地図");

        /// <summary>自訂圖磚之後備名稱。</summary>
        public static string CustomTilesDefaultName => P("自訂圖磚", "Custom tiles", "カスタムタイル");

        /// <summary>
        /// Unlike NlscSwitchedToOsm, this form tells the user to switch basemaps instead of
        /// reporting an automatic switch. The English and Japanese variants splice the Chinese
        /// agency name in through an interpolation hole holding a literal.
        /// </summary>
        public static string NlscOutsideTaiwan(string label)
            => P("國土測繪中心底圖僅涵蓋臺灣；本專案座標系為 " + label + "，請改用 OpenStreetMap 或自訂圖磚",
                 $"The National Land Surveying and Mapping Center ({"國土測繪中心"}) basemap covers Taiwan only; this project's CRS is {label}, so use OpenStreetMap or custom tiles instead",
                 $"『{"國土測繪中心"}』の背景地図は台湾のみ対応です。本プロジェクトの座標参照系は {label} のため、OpenStreetMap またはカスタムタイルを使用してください");

        /// <summary>
        /// Status text shown when the basemap has been turned off.
        /// </summary>
        public static string BasemapOff => P("已關閉底圖", "Basemap off", "背景地図をオフにしました");

        /// <summary>
        /// attribution is inserted unchanged in every language, since it is the provider's own
        /// credit line.
        /// </summary>
        public static string BasemapOn(string name, string attribution, bool noOffline)
        {
            // noOffline picks which cache clause ends the parenthesis. For example noOffline =
            // false yields "…cached until they expire, cache used when offline)".
            string cache = noOffline
                ? P("，不提供離線使用", ", no offline use", "、オフライン利用不可")
                : P("，無法連線時使用快取", ", cache used when offline", "、接続できないときはキャッシュを使用");
            // The cache clause is the last part inside the parenthesis, so its leading comma or
            // ideographic comma must stay with the clause strings above and not move here.
            return P($"底圖：{name}（{attribution}；只載入畫面範圍之圖磚，依期限快取{cache}）",
                     $"Basemap: {name} ({attribution}; only tiles in view are loaded and cached until they expire{cache})",
                     $"背景地図：{name}（{attribution}。表示範囲のタイルのみ読み込み、期限までキャッシュ{cache}）");
        }

        /// <summary>
        /// Dialog title for the custom-tile form; the following members label its fields in order.
        /// </summary>
        public static string CustomTilesTitle => P("自訂 XYZ 圖磚", "Custom XYZ tiles", "カスタム XYZ タイル");
        /// <summary>
        /// Label of the field whose value falls back to CustomTilesDefaultName when left without a
        /// name.
        /// </summary>
        public static string CustomTilesName => P("名稱", "Name", "名称");
        /// <summary>
        /// These are plain string literals, not interpolated ones. The {z}, {x} and {y}
        /// placeholders are therefore shown literally, and turning the literal into a $-string
        /// would make them compile as holes.
        /// </summary>
        public static string CustomTilesUrl
            => P("圖磚網址（Web Mercator，須含 {z}、{x}、{y}，例：https://example.com/tiles/{z}/{x}/{y}.png）",
                 "Tile URL (Web Mercator; must contain {z}, {x} and {y}, e.g., https://example.com/tiles/{z}/{x}/{y}.png)",
                 "タイル URL（Web メルカトル。{z}、{x}、{y} を含めること。例：https://example.com/tiles/{z}/{x}/{y}.png）");
        /// <summary>
        /// The text marks attribution as required; this class performs no such check itself.
        /// </summary>
        public static string CustomTilesAttribution
            => P("出處（地圖右下角標示，必填；依該圖資之授權規定）",
                 "Attribution (shown at the lower right of the map; required, as specified by the data license)",
                 "出典（地図の右下に表示。必須。当該地図データのライセンス規定に従ってください）");
        /// <summary>
        /// The 0–22 range is display text only; nothing here clamps or validates the zoom value.
        /// </summary>
        public static string CustomTilesMaxZoom => P("最大縮放層級（0～22）", "Maximum zoom level (0–22)", "最大ズームレベル（0～22）");
        /// <summary>
        /// Long notice kept as one string per language; its promise that only in-view tiles are
        /// fetched matches the wording in BasemapOn, so both need changing together.
        /// </summary>
        public static string CustomTilesNotice
            => P("請先確認該圖資之使用條款允許本用途（含商業軟體與桌面程式使用、快取）；需申請金鑰者（如 TGOS 等）請填入您本人申請之網址。本程式只取畫面範圍之圖磚、依伺服器快取期限快取，不預先或大量下載。",
                 "First confirm that the terms of use of the map data allow this use (including use in commercial and desktop software, and caching); for services that require a key (such as TGOS), enter the URL you applied for yourself. This program fetches only the tiles in view and caches them for the period set by the server; it never pre-fetches or bulk-downloads.",
                 "まず、当該地図データの利用規約がこの用途（商用ソフトウェアやデスクトッププログラムでの利用、キャッシュを含む）を許可していることを確認してください。キーの申請が必要なサービス（TGOS など）は、ご自身で申請した URL を入力してください。本プログラムは表示範囲のタイルのみを取得し、サーバーのキャッシュ期限に従ってキャッシュします。事前取得や大量ダウンロードは行いません。");

        // ---------- 疊圖（AddOverlay／ClearOverlay） ----------

        public static string AddOverlayTitle => P("加入疊圖", "Add overlay", "オーバーレイの追加");
        /// <summary>
        /// Uses the standard file-dialog filter format of alternating "description|patterns" pairs.
        /// Only the descriptions are translated; the pattern halves must stay identical and the
        /// pipe count must stay even, or the dialog rejects the filter.
        /// </summary>
        public static string AddOverlayFilter
            => P("GeoTIFF、DXF 或 Shapefile (*.tif;*.tiff;*.dxf;*.shp)|*.tif;*.tiff;*.dxf;*.shp|所有檔案 (*.*)|*.*",
                 "GeoTIFF, DXF or Shapefile (*.tif;*.tiff;*.dxf;*.shp)|*.tif;*.tiff;*.dxf;*.shp|All files (*.*)|*.*",
                 "GeoTIFF、DXF または Shapefile (*.tif;*.tiff;*.dxf;*.shp)|*.tif;*.tiff;*.dxf;*.shp|すべてのファイル (*.*)|*.*");

        /// <summary>
        /// width and height are printed as plain integers with a multiplication sign, for example
        /// 4000×3000.
        /// </summary>
        public static string OverlayWhatImage(int width, int height)
            => P($"影像 {width}×{height}", $"image {width}×{height}", $"画像 {width}×{height}");

        /// <summary>
        /// lines is always printed; labels only when it is greater than zero, so 12 lines and 0
        /// labels gives "12 line entities" with no text-count suffix.
        /// </summary>
        public static string OverlayWhatLines(int lines, int labels)
        {
            // The label fragment begins with its own separator, so OverlayWhatLines never emits a
            // dangling comma when there are no labels.
            string labelPart = labels > 0 ? P($"、{labels} 個文字", $", {labels} text items", $"、文字 {labels} 個") : "";
            // The Japanese form puts the count after the noun, matching Japanese counter order.
            return P($"{lines} 個線圖元{labelPart}", $"{lines} line entities{labelPart}", $"線要素 {lines} 個{labelPart}");
        }

        /// <summary>
        /// what is expected to be the result of OverlayWhatImage or OverlayWhatLines, and it is
        /// placed inside the parentheses.
        /// </summary>
        public static string OverlayAdded(string name, string what, string note, string warning)
        {
            // Only null suppresses a note. An empty note still adds BasemapText.Sep, so callers
            // that have nothing to add should pass null.
            string noteLine = note != null ? BasemapText.Sep + note : "";
            // Same null-only rule as the note; the warning always comes after the note when both
            // are present.
            string warnLine = warning != null ? BasemapText.Sep + warning : "";
            // Note and warning follow the closing parenthesis, so they read as separate remarks
            // after the overlay summary.
            return P($"已加入疊圖 {name}（{what}）{noteLine}{warnLine}",
                     $"Added overlay {name} ({what}){noteLine}{warnLine}",
                     $"オーバーレイ {name} を追加しました（{what}）{noteLine}{warnLine}");
        }

        /// <summary>
        /// file and error are both inserted verbatim; the error text is not translated.
        /// </summary>
        public static string OverlayAddFailed(string file, string error)
            => P("無法加入疊圖 " + file + "：" + error, "Could not add overlay " + file + ": " + error,
                 "オーバーレイ " + file + " を追加できません：" + error);

        /// <summary>
        /// Status text shown after the overlays have been cleared.
        /// </summary>
        public static string OverlaysCleared
            => P("已清除疊圖", "Overlays cleared", "オーバーレイを消去しました");

        // ---------- 以座標顯示（Goto） ----------

        /// <summary>
        /// 「以座標顯示」提示（TWD97 TM2，格式 E,N）。
        /// </summary>
        public static string GotoPromptTwd97
            => P("請輸入 TWD97 TM2 座標「E, N」（公尺），如 251380, 2652118",
                 "Enter TWD97 TM2 coordinates \"E, N\" (metres), e.g., 251380, 2652118",
                 "TWD97 TM2 座標「E, N」（メートル）を入力してください。例：251380, 2652118");

        /// <summary>
        /// 以座標顯示之提示（依專案座標系）。
        /// </summary>
        public static string GotoPrompt(string label)
            => P("請輸入 " + label + " 之平面座標「E, N」（公尺）", "Enter " + label + " plane coordinates \"E, N\" (metres)",
                 label + " の平面座標「E, N」（メートル）を入力してください");

        /// <summary>
        /// lonLat must be non-null, because its Length is read directly. An empty string omits the
        /// parenthesised longitude/latitude.
        /// </summary>
        public static string GotoDone(double x, double y, string lonLat)
        {
            // The English variant adds a leading space before the parenthesis, while the Chinese
            // and Japanese ones use full-width brackets with no space.
            string ll = lonLat.Length > 0 ? P("（" + lonLat + "）", " (" + lonLat + ")", "（" + lonLat + "）") : "";
            // Coordinates use one decimal under the current culture; for example 251380.04 prints
            // as 251380.0.
            return P($"已前往 E {x:0.0}　N {y:0.0}{ll}（標示為選取位置）",
                     $"Moved to E {x:0.0}  N {y:0.0}{ll} (marked as the selected location)",
                     $"E {x:0.0}　N {y:0.0}{ll} に移動しました（選択位置として表示）");
        }

        /// <summary>
        /// 座標不在 TWD97 TM2 本島帶範圍時之提示。
        /// </summary>
        public static string GotoOutsideTaiwan(double x, double y)
            => P($"座標 E {x:0.0}、N {y:0.0} 不在臺灣本島 TM2 範圍（E 約 15～35 萬、N 約 242～280 萬）；請確認 E、N 順序",
                 $"Coordinates E {x:0.0}, N {y:0.0} are outside the TM2 range of Taiwan's main island (E about 150,000–350,000, N about 2,420,000–2,800,000); check the E, N order",
                 $"座標 E {x:0.0}、N {y:0.0} は台湾本島の TM2 範囲外です（E 約 15～35 万、N 約 242～280 万）。E と N の順序を確認してください");

        /// <summary>
        /// 座標不在專案座標系適用範圍時之提示。
        /// </summary>
        public static string GotoOutsideCrs(double x, double y, string label)
            => P($"座標 E {x:0.0}、N {y:0.0} 不在 {label} 之適用範圍內；請確認 E、N 順序與座標系",
                 $"Coordinates E {x:0.0}, N {y:0.0} are outside the area of use of {label}; check the E, N order and the CRS",
                 $"座標 E {x:0.0}、N {y:0.0} は {label} の適用範囲外です。E と N の順序と座標参照系を確認してください");

        // ---------- 狀態列 ----------

        public static string BrowseHint
            => P("點選地圖上之元件，參數面板即只列該元件；左鍵拖曳平移、滾輪縮放",
                 "Click an element on the map to list only that element in the parameter panel; left-drag to pan, scroll to zoom",
                 "地図上の要素をクリックすると、パラメータパネルにその要素のみ表示します。左ドラッグで移動、ホイールでズーム");

        /// <summary>
        /// hint is appended before the key reminders and is not translated here, so callers pass a
        /// hint that is already localised.
        /// </summary>
        public static string ToolActiveHint(string hint)
            => P(hint + "；Backspace 刪除上一點、Esc 取消；左鍵拖曳仍可平移",
                 hint + "; Backspace removes the last point, Esc cancels; left-drag still pans",
                 hint + "。Backspace で直前の点を削除、Esc で取消。左ドラッグでの移動も可能です");

        /// <summary>
        /// no is printed as given, so callers choose whether points count from 0 or 1.
        /// </summary>
        public static string SnapShapePoint(string label, int no)
            => P($"{label} 第 {no} 點", $"{label} point {no}", $"{label} 第 {no} 点");

        /// <summary>
        /// Status text for when there are no max_vel vectors to draw particles from.
        /// </summary>
        public static string NoParticles
            => P("無最大流速向量（max_vel）可繪製粒子：需二維淹水結果",
                 "No maximum velocity vectors (max_vel) to draw particles: 2D flood results are required",
                 "パーティクルを描画する最大流速ベクトル（max_vel）がありません：二次元浸水の結果が必要です");

        /// <summary>
        /// tool and measure are joined with a colon, and the reminder about starting a new
        /// measurement and clearing it with Esc follows in parentheses.
        /// </summary>
        public static string MeasureDone(string tool, string measure)
            => P(tool + "：" + measure + "（點選開始新的量測，Esc 清除）", tool + ": " + measure + " (click to start a new measurement, Esc to clear)",
                 tool + "：" + measure + "（クリックで新しい計測を開始、Esc で消去）");

        // ---------- 地形剖面（TerrainProfile） ----------

        public static string ProfileNeedsDemStatus
            => P("地形剖面需要 DEM：專案須設定 [terrain]（DEM）並完成計算",
                 "The terrain profile needs a DEM: set [terrain] (DEM) in the project and complete a calculation",
                 "地形断面には DEM が必要です：プロジェクトで [terrain]（DEM）を設定し、計算を完了してください");

        /// <summary>
        /// Shorter hover form of ProfileNeedsDemStatus; the two must be kept in sync when the DEM
        /// requirement changes.
        /// </summary>
        public static string ProfileNeedsDemHover
            => P("地形剖面需要 DEM（[terrain]）並完成計算", "The terrain profile needs a DEM ([terrain]) and a completed calculation",
                 "地形断面には DEM（[terrain]）と計算の完了が必要です");

        /// <summary>地形剖面圖之繪圖標籤。</summary>
        public static string SeriesGround => P("地面高程 (m)", "Ground elevation (m)", "地盤高 (m)");
        /// <summary>
        /// Legend label for the vertices series of the profile chart.
        /// </summary>
        public static string SeriesVertices => P("折點", "Vertices", "折点");

        /// <summary>
        /// length uses one decimal, so a 123.456 m line prints as "length 123.5 m".
        /// </summary>
        public static string ProfileTitle(int points, double length)
            => P($"地形剖面（{points} 點，長 {length:0.0} m）", $"Terrain profile ({points} points, length {length:0.0} m)",
                 $"地形断面（{points} 点、延長 {length:0.0} m）");

        /// <summary>
        /// Axis titles for the profile chart; the chart's axes are in metres, matching the "(m)" in
        /// each.
        /// </summary>
        public static string ProfileXTitle
            => P("沿剖面線距離 (m)", "Distance along the section line (m)", "断面線沿いの距離 (m)");

        /// <summary>
        /// Vertical-axis title of the profile chart.
        /// </summary>
        public static string ProfileYTitle => P("高程 (m)", "Elevation (m)", "標高 (m)");

        /// <summary>
        /// "0.##" drops trailing zeros. For example cell = 5 and full = 1 print "5 m" and "1 m",
        /// while 2.5 prints "2.5 m".
        /// </summary>
        public static string DemCellAveraged(double cell, double full)
            => P($"DEM 格距 {cell:0.##} m（地圖顯示用，由原始 {full:0.##} m 區塊平均；精確值以計算書為準）",
                 $"DEM cell {cell:0.##} m (for map display, block-averaged from the original {full:0.##} m; the calculation report is authoritative)",
                 $"DEM 格子間隔 {cell:0.##} m（地図表示用、元の {full:0.##} m をブロック平均。正確な値は計算書を参照）");

        /// <summary>
        /// Plain form of DemCellAveraged, without the block-averaging remark.
        /// </summary>
        public static string DemCell(double cell) => P($"DEM 格距 {cell:0.##} m", $"DEM cell {cell:0.##} m", $"DEM 格子間隔 {cell:0.##} m");

        /// <summary>
        /// Status text when the whole section line falls outside the DEM.
        /// </summary>
        public static string ProfileOutsideDem
            => P("剖面線不在 DEM 範圍內", "The section line is outside the DEM", "断面線が DEM の範囲外です");

        /// <summary>
        /// res is placed first unchanged; callers can pass DemCell or DemCellAveraged output so the
        /// resolution note leads the summary.
        /// </summary>
        public static string ProfileInfo(string res, double max, double min, double start, double end, bool partOutside)
        {
            // partOutside adds a closing remark that part of the profile is blank; false leaves
            // the sentence ending at the end elevation.
            string partPart = partOutside
                ? P("；部分位於 DEM 範圍外（空白）", "; part lies outside the DEM (blank)", "；一部が DEM の範囲外（空白）")
                : "";
            // Elevations use two decimals, so a start of 12.3 and an end of 9.876 print as "12.30
            // m → 9.88 m".
            return P($"{res}；最高 {max:0.00} m、最低 {min:0.00} m、起點 {start:0.00} m → 終點 {end:0.00} m{partPart}",
                     $"{res}; max {max:0.00} m, min {min:0.00} m, start {start:0.00} m → end {end:0.00} m{partPart}",
                     $"{res}；最高 {max:0.00} m、最低 {min:0.00} m、始点 {start:0.00} m → 終点 {end:0.00} m{partPart}");
        }

        /// <summary>
        /// Hover text describing the context-menu exports and the click that starts a new profile.
        /// </summary>
        public static string ProfileHover(double length)
            => P($"地形剖面：長 {length:0.0} m（右鍵選單可匯出 PNG／CSV；點選開始新的剖面）",
                 $"Terrain profile: length {length:0.0} m (export PNG/CSV from the context menu; click to start a new profile)",
                 $"地形断面：延長 {length:0.0} m（右クリックメニューで PNG／CSV を出力。クリックで新しい断面を開始）");

        /// <summary>
        /// The two arrow glyphs mark the layer panel's open (▾) and closed (▸) states; the word
        /// itself is the same in both.
        /// </summary>
        public static string LayersExpanded => P("圖層 ▾", "Layers ▾", "レイヤー ▾");
        public static string LayersCollapsed => P("圖層 ▸", "Layers ▸", "レイヤー ▸");

        /// <summary>
        /// The dotted paths are project keys and are shown unchanged in all languages.
        /// </summary>
        public static string NoProfileTargets
            => P("專案無可寫入之點列：邊坡分析地表線（swc.slopes[*].model.ground）或受納水體不規則斷面（section.points）",
                 "The project has no point list to write to: a slope analysis ground line (swc.slopes[*].model.ground) or an irregular receiving-water section (section.points)",
                 "書き込み先の点列がありません：斜面解析の地表線（swc.slopes[*].model.ground）または受水域の不規則断面（section.points）");

        /// <summary>
        /// label names the target point list and goes verbatim into the undo entry.
        /// </summary>
        public static string UndoProfileWrite(string label) => P("地形剖面寫入 " + label, "Write terrain profile to " + label, "地形断面を " + label + " に書込み");

        /// <summary>
        /// "Override" and Ctrl+Z wording matches Applied, so the two messages describe undo the
        /// same way.
        /// </summary>
        public static string ProfileWritten(int points, string label)
            => P($"已將地形剖面（{points} 點）寫入「{label}」（覆寫；重算後生效，Ctrl+Z 復原）",
                 $"Wrote the terrain profile ({points} points) to \"{label}\" (override; takes effect after recalculation, Ctrl+Z to undo)",
                 $"地形断面（{points} 点）を「{label}」に書き込みました（上書き。再計算後に反映、Ctrl+Z で元に戻せます）");

        // ---------- 繪製套用（ApplyTool） ----------

        /// <summary>套用選單項目標題。</summary>
        public static string ApplyDrawnTitle(MapView.Tool tool)
        {
            // The three drawing tools have hand-written titles; every other tool value falls to
            // default and derives its title from the MapViewText tool names.
            switch (tool)
            {
                // Title for applying a drawn point.
                case MapView.Tool.DrawPoint: return P("套用繪製之點", "Apply the drawn point", "描画した点を適用");
                // Title for applying a drawn line.
                case MapView.Tool.DrawLine: return P("套用繪製之線", "Apply the drawn line", "描画した線を適用");
                // Title for applying a drawn polygon.
                case MapView.Tool.DrawPolygon: return P("套用繪製之多邊形", "Apply the drawn polygon", "描画した多角形を適用");
                // 其他工具：中文為「套用繪製之」加工具中文名去掉前兩字；英日文沿用工具名。
                default:
                    {
                        // The Chinese tool name must be non-null and at least two characters long;
                        // a shorter name makes the next Substring throw, and because P's arguments
                        // are built eagerly, that happens in every UI language.
                        string zh = MapViewText.ToolNameZh(tool);
                        // Keeps everything after the first two characters; a four-character name
                        // yields its last two characters, which are appended to the "apply the
                        // drawn" prefix.
                        string name = zh.Substring(2, zh.Length - 2);
                        // English and Japanese use the full tool name after a colon instead of the
                        // trimmed Chinese stem.
                        return P("套用繪製之" + name, "Apply: " + MapViewText.ToolName(tool), "適用：" + MapViewText.ToolName(tool));
                    }
            }
        }

        /// <summary>復原選單項目。</summary>
        public static string UndoMapTool(MapView.Tool tool)
        {
            // The same tool name feeds all three variants; only the prefix changes per language.
            string name = MapViewText.ToolName(tool);
            // Undo label built as a "Map" prefix followed by the tool name.
            return P("地圖" + name, "Map: " + name, "地図：" + name);
        }

        /// <summary>
        /// titles is already joined by the caller, for example with ListSep, and is inserted
        /// unchanged.
        /// </summary>
        public static string Applied(string titles)
            => P("已套用：" + titles + "（覆寫；重算後生效，Ctrl+Z 復原）",
                 "Applied: " + titles + " (override; takes effect after recalculation, Ctrl+Z to undo)",
                 "適用しました：" + titles + "（上書き。再計算後に反映、Ctrl+Z で元に戻せます）");

        /// <summary>
        /// The English variant starts with a space and Chinese/Japanese start with a full-width
        /// bracket, so the result can be appended directly after a word with no extra separator.
        /// </summary>
        public static string SnapNote(string label) => P("（吸附 " + label + "）", " (snapped to " + label + ")", "（" + label + " にスナップ）");

        // ---------- 摘要（Summarize*） ----------

        public static string SummaryPoint(double x, double y, double? ground, string snap)
        {
            // A null ground omits the elevation clause entirely, rather than printing zero.
            string groundPart = ground.HasValue ? P($"、地面 {ground.Value:0.00} m", $", ground {ground.Value:0.00} m", $"、地盤 {ground.Value:0.00} m") : "";
            // snap is appended last and verbatim, so an empty string adds nothing.
            return P($"點 E {x:0.00}、N {y:0.00}{groundPart}{snap}", $"Point E {x:0.00}, N {y:0.00}{groundPart}{snap}",
                     $"点 E {x:0.00}、N {y:0.00}{groundPart}{snap}");
        }

        /// <summary>
        /// z0 and z1 are ground elevations at the two ends, and demCell is the DEM spacing printed
        /// alongside the slope.
        /// </summary>
        public static string SummaryLine(int points, double length, string snapStart, string snapEnd, double? z0, double? z1, double demCell)
        {
            // slopePart is always assigned in one of the two branches below.
            string slopePart;
            // Requires both end elevations and a positive length; the length check keeps the
            // division below from dividing by zero. Slope is |z0 − z1| / length × 100, so
            // direction does not matter. For example z0 = 12.50, z1 = 10.00 and length = 250 give
            // 2.5 / 250 × 100 = 1.00 %.
            if (z0.HasValue && z1.HasValue && length > 0)
                slopePart = P($"；地面高程 {z0.Value:0.00} → {z1.Value:0.00} m、平均坡度 {Math.Abs(z0.Value - z1.Value) / length * 100.0:0.00} %（DEM 格距 {demCell:0.##} m）",
                              $"; ground elevation {z0.Value:0.00} → {z1.Value:0.00} m, mean slope {Math.Abs(z0.Value - z1.Value) / length * 100.0:0.00} % (DEM cell {demCell:0.##} m)",
                              $"；地盤高 {z0.Value:0.00} → {z1.Value:0.00} m、平均勾配 {Math.Abs(z0.Value - z1.Value) / length * 100.0:0.00} %（DEM 格子間隔 {demCell:0.##} m）");
            else
                slopePart = P("；無 DEM 高程（坡度無法計算）", "; no DEM elevation (slope cannot be computed)", "；DEM 標高なし（勾配は計算できません）");
            // snapStart and snapEnd follow "start" and "end" directly, so they carry their own
            // leading separator, as SnapNote's output does.
            return P($"折線 {points} 點、長 {length:0.00} m；起點{snapStart}、終點{snapEnd}{slopePart}",
                     $"Polyline of {points} points, length {length:0.00} m; start{snapStart}, end{snapEnd}{slopePart}",
                     $"折れ線 {points} 点、延長 {length:0.00} m。始点{snapStart}、終点{snapEnd}{slopePart}");
        }

        /// <summary>
        /// area is in square metres and perimeter in metres.
        /// </summary>
        public static string SummaryPolygon(int points, double area, double perimeter, bool selfIntersects)
        {
            // selfIntersects only adds a warning; the area passed in is still printed unchanged.
            string selfPart = selfIntersects
                ? P("；多邊形自交，面積不可靠，請重畫", "; the polygon self-intersects, so the area is unreliable; redraw it", "；多角形が自己交差しているため面積は信頼できません。描き直してください")
                : "";
            // Hectares are area / 10000 with up to four decimals. For example 12,345.6 m² prints
            // "12,345.6 m² (1.2346 ha)", the thousands separator following the current culture.
            return P($"多邊形 {points} 點、面積 {area:#,0.0} m²（{area / 10000.0:0.####} ha）、周長 {perimeter:0.00} m{selfPart}",
                     $"Polygon of {points} points, area {area:#,0.0} m² ({area / 10000.0:0.####} ha), perimeter {perimeter:0.00} m{selfPart}",
                     $"多角形 {points} 点、面積 {area:#,0.0} m²（{area / 10000.0:0.####} ha）、周長 {perimeter:0.00} m{selfPart}");
        }

        // ---------- 瀏覽右鍵選單（CreateBrowseMenu／TaggedMenuItem） ----------

        /// <summary>
        /// 右鍵選單項目分組用語。
        /// </summary>
        public static string GroupAddElement => P("新增元件", "Add element", "要素の追加");
        /// <summary>
        /// These four group headings, together with GroupAddElement, label the sections of the
        /// browse context menu.
        /// </summary>
        public static string GroupMoveExisting => P("移動既有位置", "Move existing location", "既存位置の移動");
        public static string GroupReplaceGeometry => P("取代既有幾何", "Replace existing geometry", "既存ジオメトリの置換");
        public static string GroupArea => P("面積", "Area", "面積");
        /// <summary>
        /// Heading for the menu group that writes flow length and slope.
        /// </summary>
        public static string GroupLengthSlope => P("流路長與坡度", "Flow length and slope", "流路長と勾配");

        // --- 新增元件 ---

        public static string AddHereTitle(string element) => P("新增" + element + "於此", "Add " + element + " here", element + " をここに追加");

        /// <summary>
        /// element is inserted verbatim, and the pre-filled location uses two decimals.
        /// </summary>
        public static string AddHereDetail(string element, double x, double y)
            => P($"開啟新增{element}對話框，位置預填 E {x:0.00}、N {y:0.00}",
                 $"Opens the new {element} dialog with the location pre-filled as E {x:0.00}, N {y:0.00}",
                 $"{element} の追加ダイアログを開き、位置に E {x:0.00}、N {y:0.00} を入力済みにします");

        /// <summary>
        /// name is quoted in every language so that names containing spaces stay readable.
        /// </summary>
        public static string MoveHereTitle(string name) => P("移動「" + name + "」至此", "Move \"" + name + "\" here", "「" + name + "」をここへ移動");

        /// <summary>
        /// x and y are the element's current position and dist is how far the click is from it,
        /// printed with one decimal.
        /// </summary>
        public static string MoveHereDetail(double x, double y, double dist)
            => P($"原 E {x:0.00}、N {y:0.00}（距 {dist:0.0} m）；相連之路徑端點一併移動",
                 $"Currently E {x:0.00}, N {y:0.00} ({dist:0.0} m away); connected path endpoints move with it",
                 $"現在 E {x:0.00}、N {y:0.00}（距離 {dist:0.0} m）。接続する経路の端点も一緒に移動します");

        /// <summary>
        /// Title for adding a linear element from a start point to an end point.
        /// </summary>
        public static string AddFromToTitle(string element) => P("新增" + element + "（起點至終點）", "Add " + element + " (start to end)", element + " を追加（始点から終点）");

        /// <summary>
        /// length is the plan (2-D) length, printed with two decimals like the coordinates.
        /// </summary>
        public static string AddFromToDetail(double x0, double y0, double x1, double y1, double length)
            => P($"起點 E {x0:0.00}、N {y0:0.00}；終點 E {x1:0.00}、N {y1:0.00}；平面長 {length:0.00} m",
                 $"Start E {x0:0.00}, N {y0:0.00}; end E {x1:0.00}, N {y1:0.00}; plan length {length:0.00} m",
                 $"始点 E {x0:0.00}、N {y0:0.00}、終点 E {x1:0.00}、N {y1:0.00}、平面延長 {length:0.00} m");

        /// <summary>
        /// from and to are node names shown with an arrow, unchanged in every language.
        /// </summary>
        public static string AddLinkTitle(string element, string from, string to)
            => P($"新增{element} {from} → {to}", $"Add {element} {from} → {to}", $"{element} {from} → {to} を追加");

        /// <summary>
        /// pathPoints is null when the link is drawn straight between its two nodes.
        /// </summary>
        public static string AddLinkDetail(int? pathPoints, double length)
        {
            // With a value, the text counts the drawn path points; without one, it says "straight
            // line between the two nodes". Both fragments end in a separator so the length clause
            // can follow directly.
            string pathPart = pathPoints.HasValue
                ? P($"平面路徑 {pathPoints.Value} 點、", $"Plan path of {pathPoints.Value} points, ", $"平面経路 {pathPoints.Value} 点、")
                : P("兩節點直線、", "Straight line between the two nodes, ", "2 節点間の直線、");
            // The closing note tells the user that a blank length is taken from the plan path.
            return P($"{pathPart}平面長 {length:0.00} m（長度未填者依平面路徑計）",
                     $"{pathPart}plan length {length:0.00} m (a blank length is computed from the plan path)",
                     $"{pathPart}平面延長 {length:0.00} m（長さが未入力の場合は平面経路から計算）");
        }

        /// <summary>
        /// Title for adding an element that follows a drawn path.
        /// </summary>
        public static string AddAlongTitle(string element) => P("新增" + element + "（沿此路徑）", "Add " + element + " (along this path)", element + " を追加（この経路に沿って）");

        /// <summary>
        /// toNode is optional; pass null when the path's downstream end is not attached to a node.
        /// </summary>
        public static string AddAlongDetail(int points, double length, string toNode)
        {
            // A non-null toNode appends the "downstream end connected to" clause, while null
            // leaves the sentence ending at the length.
            string downstreamPart = toNode != null
                ? P("，末端接入 " + toNode, ", downstream end connected to " + toNode, "、末端を " + toNode + " に接続")
                : "";
            // Point count and length with two decimals, followed by the optional downstream
            // clause.
            return P($"路徑 {points} 點、長 {length:0.00} m{downstreamPart}",
                     $"Path of {points} points, length {length:0.00} m{downstreamPart}",
                     $"経路 {points} 点、延長 {length:0.00} m{downstreamPart}");
        }

        // --- 取代既有幾何（路徑／多邊形） ---

        public static string ReplacePathTitle(string label) => P("取代「" + label + "」之路徑", "Replace the path of \"" + label + "\"", "「" + label + "」の経路を置換");

        /// <summary>
        /// Polygon counterpart of ReplacePathTitle; both share ReplaceDetail for their detail line.
        /// </summary>
        public static string ReplacePolygonTitle(string label) => P("取代「" + label + "」之多邊形", "Replace the polygon of \"" + label + "\"", "「" + label + "」の多角形を置換");

        /// <summary>
        /// snapHint adds advice that the path ends should coincide with the start and end nodes. It
        /// is meant for path replacement, where the ends connect to nodes.
        /// </summary>
        public static string ReplaceDetail(int oldPoints, int newPoints, bool snapHint)
        {
            // False leaves only the point-count change.
            string snapPart = snapHint
                ? P("；路徑兩端宜與起訖節點重合（吸附）", "; both path ends should coincide with the start and end nodes (snap)", "；経路の両端は始点・終点の節点と一致させてください（スナップ）")
                : "";
            // Shows the change in vertex count, for example "12 points → 30 points".
            return P($"原 {oldPoints} 點 → {newPoints} 點{snapPart}",
                     $"{oldPoints} points → {newPoints} points{snapPart}",
                     $"元 {oldPoints} 点 → {newPoints} 点{snapPart}");
        }

        /// <summary>未指定元件時用以稱呼繪製之流路線。</summary>
        public static string WhatDrawnFlowPath => P("繪製之流路", "Drawn flow path", "描画した流路");

        /// <summary>未指定元件時用以稱呼繪製之多邊形。</summary>
        public static string WhatDrawnPolygon => P("繪製之多邊形", "Drawn polygon", "描画した多角形");

        /// <summary>
        /// Title for adding an element from the drawn polygon.
        /// </summary>
        public static string AddPolygonTitle(string element) => P("新增" + element + "（此多邊形）", "Add " + element + " (this polygon)", element + " を追加（この多角形）");

        /// <summary>
        /// Area uses the grouped "#,0.0" format, so 2500 prints "2,500.0 m²".
        /// </summary>
        public static string AddPolygonDetail(int points, double area)
            => P($"{points} 點、面積 {area:#,0.0} m²", $"{points} points, area {area:#,0.0} m²", $"{points} 点、面積 {area:#,0.0} m²");

        /// <summary>
        /// key is the project field name that receives the points and is shown unchanged.
        /// </summary>
        public static string AddPolygonDialogDetail(string element, string key, int points)
            => P($"開啟新增{element}對話框，{key} 預填 {points} 點",
                 $"Opens the new {element} dialog with {key} pre-filled with {points} points",
                 $"{element} の追加ダイアログを開き、{key} に {points} 点を入力済みにします");

        /// <summary>
        /// The text states that the addition is not yet written to the project file.
        /// </summary>
        public static string ElementAdded(string element) => P("已新增" + element + "（尚未寫入專案檔）", "Added " + element + " (not yet written to the project file)", element + " を追加しました（プロジェクトファイルには未書込み）");

        /// <summary>
        /// Values use "0.####", which keeps up to four decimals and drops trailing zeros, so 1.5
        /// prints "1.5" and 0.123456 prints "0.1235".
        /// </summary>
        public static string AreaTargetTitle(string group, string label, double value, string unit)
            => P($"「{group} › {label}」＝ {value:0.####} {unit}", $"\"{group} › {label}\" = {value:0.####} {unit}",
                 $"「{group} › {label}」＝ {value:0.####} {unit}");

        /// <summary>
        /// what and path describe the source and the target field; oldValue is the current text of
        /// that field, or null if it is unset.
        /// </summary>
        public static string AreaTargetDetail(string what, string path, string oldValue)
        {
            // Only null becomes the Blank text; an empty string is shown as empty.
            string previous = oldValue ?? Blank;
            // English and Japanese say "current value" where Chinese says "original value"; all
            // three refer to the same oldValue.
            return P($"{what}；{path}；原值 {previous}", $"{what}; {path}; current value {previous}", $"{what}；{path}；現在値 {previous}");
        }

        /// <summary>
        /// slope is optional, and pct only chooses the unit suffix, "%" or "m/m".
        /// </summary>
        public static string LengthSlopeTitle(string group, string label, double length, double? slope, bool pct)
        {
            // The slope is written with InvariantCulture in general format, so it always uses "."
            // and is not rounded. For example 0.0125 prints "0.0125 m/m", while the length next to
            // it follows the current culture with two decimals.
            string slopePart = slope.HasValue
                ? P("，坡度 ＝ " + slope.Value.ToString(CultureInfo.InvariantCulture) + " " + (pct ? "%" : "m/m"),
                    ", slope = " + slope.Value.ToString(CultureInfo.InvariantCulture) + " " + (pct ? "%" : "m/m"),
                    "、勾配 ＝ " + slope.Value.ToString(CultureInfo.InvariantCulture) + " " + (pct ? "%" : "m/m"))
                : "";
            // A null slope leaves only the length, for example "= 84.20 m".
            return P($"「{group} › {label}」＝ {length:0.00} m{slopePart}",
                     $"\"{group} › {label}\" = {length:0.00} m{slopePart}", $"「{group} › {label}」＝ {length:0.00} m{slopePart}");
        }

        /// <summary>
        /// oldLength and oldSlope are preformatted strings and are inserted unchanged.
        /// </summary>
        public static string LengthSlopeDetail(string what, string lengthPath, string slopePath,
                                               string oldLength, string oldSlope, bool noDem, bool zeroDrop)
        {
            // noDem is tested first, so when both flags are true only the "no DEM elevation" note
            // appears.
            string notePart = noDem
                ? P("；無 DEM 高程，坡度不變", "; no DEM elevation, slope unchanged", "；DEM 標高がないため勾配は変更しません")
                : zeroDrop
                    ? P("；兩端高差為 0，坡度不變", "; zero elevation difference between the ends, slope unchanged", "；両端の高低差が 0 のため勾配は変更しません")
                    : "";
            // Shows both target paths and both current values, and then the optional note
            // explaining why the slope is unchanged.
            return P($"{what}；{lengthPath}、{slopePath}；原長度 {oldLength}、原坡度 {oldSlope}{notePart}",
                     $"{what}; {lengthPath}, {slopePath}; current length {oldLength}, current slope {oldSlope}{notePart}",
                     $"{what}；{lengthPath}、{slopePath}；現在の長さ {oldLength}、現在の勾配 {oldSlope}{notePart}");
        }

        /// <summary>
        /// key is the moved element's key, used unchanged as the undo entry text.
        /// </summary>
        public static string UndoMove(string key) => P("移動 " + key, "Move " + key, "移動 " + key);

        /// <summary>
        /// error is appended as given after the colon.
        /// </summary>
        public static string CannotAdd(string error) => P("無法新增：" + error, "Cannot add: " + error, "追加できません：" + error);

        // ---------- 集水區 → 水文參數 ----------

        public static string WatershedDialogTitle
            => P("集水區 → 水文參數", "Watershed → hydrologic parameters", "集水域 → 水文パラメータ");

        /// <summary>
        /// Undo-label form of WatershedDialogTitle, written without the surrounding spaces.
        /// </summary>
        public static string UndoWatershed => P("集水區→水文參數", "Watershed→hydrologic parameters", "集水域→水文パラメータ");

        /// <summary>
        /// areaHa is required; the other three values are each optional and are added only when
        /// present.
        /// </summary>
        public static string WatershedSummary(double areaHa, double? longestM, double? dropM, double? meanSlopePct)
        {
            // Each optional clause starts empty, so anything that is skipped contributes nothing
            // to the final string.
            string path = "", slope = "", mean = "";
            // The path clause, and with it the drop-based slope, needs a longest path greater than
            // zero, which also guards the division below. A drop given without a valid path is
            // silently left out.
            if (longestM.HasValue && longestM.Value > 0)
            {
                // The longest flow path is printed with one decimal.
                path = P($"、最長流路 {longestM.Value:0.0} m", $", longest flow path {longestM.Value:0.0} m", $"、最長流路 {longestM.Value:0.0} m");
                // Mean slope here is drop / longest × 100 with the sign kept. For example a 3.00 m
                // drop over 600.0 m gives 0.50 %.
                if (dropM.HasValue)
                    slope = P($"、高差 {dropM.Value:0.00} m（平均坡度 {dropM.Value / longestM.Value * 100.0:0.00} %）",
                              $", drop {dropM.Value:0.00} m (mean slope {dropM.Value / longestM.Value * 100.0:0.00} %)",
                              $"、高低差 {dropM.Value:0.00} m（平均勾配 {dropM.Value / longestM.Value * 100.0:0.00} %）");
            }
            // The watershed mean slope is independent of the path clause and is printed with one
            // decimal.
            if (meanSlopePct.HasValue)
                mean = P($"、集水區平均坡度 {meanSlopePct.Value:0.0} %",
                         $", mean watershed slope {meanSlopePct.Value:0.0} %", $"、集水域平均勾配 {meanSlopePct.Value:0.0} %");
            // The area notes that it comes from a DEM cell count, and the clauses are appended in
            // a fixed order: path, drop/slope, mean.
            return P($"計算劃定之集水區：面積 {areaHa:0.####} ha（DEM 格數計）{path}{slope}{mean}。數值由計算核心以原始 DEM 計算；勾選要寫入之參數。",
                     $"Delineated watershed: area {areaHa:0.####} ha (by DEM cell count){path}{slope}{mean}. The values are computed by the calculation core from the original DEM; check the parameters to write.",
                     $"計算で区画した集水域：面積 {areaHa:0.####} ha（DEM 格子数による）{path}{slope}{mean}。数値は計算コアが元の DEM から計算したものです。書き込むパラメータにチェックしてください。");
        }

        /// <summary>
        /// Names the area source in AreaTargetDetail-style lines.
        /// </summary>
        public static string WhatWatershedArea => P("計算劃定之集水區面積", "Delineated watershed area", "計算で区画した集水域の面積");

        /// <summary>
        /// Names the length-and-drop source used with the length/slope target lines.
        /// </summary>
        public static string WhatLongestPath => P("最長流路長與高差", "Longest flow path length and drop", "最長流路長と高低差");

        /// <summary>
        /// 地圖點擊選取位置之狀態說明：參數面板新增元件時以此位置為預設座標。
        /// </summary>
        public static string PickedLocation(double x, double y)
            => P($"已選取位置 E {x:0.0}　N {y:0.0}（參數面板新增元件時作為預設位置）",
                 $"Selected location E {x:0.0}  N {y:0.0} (used as the default location when adding elements in the parameter panel)",
                 $"選択位置 E {x:0.0}　N {y:0.0}（パラメータパネルで要素を追加するときの既定位置）");

        /// <summary>
        /// Status text when a box selection contains no map elements.
        /// </summary>
        public static string BoxEmpty
            => P("框選範圍內無地圖元件（可放大或包含節點／管段邊線再拉框）",
                 "No map elements in the box (zoom in, or include nodes / conduit edges, and drag again)",
                 "枠内に地図要素がありません（拡大するか、節点・管渠の辺を含めて再度ドラッグしてください）");

        /// <summary>
        /// Turns a Chinese source tag into the current language. It returns the input when the
        /// language is Chinese; otherwise it scans SelectionSources for an exact, case-sensitive
        /// match.
        /// </summary>
        public static string SelectionSource(string source)
        {
            // In Chinese the tag is already final, so no lookup is needed.
            if (UiI18n.IsZh) return source; // 中文原樣輸出
            // The first matching row wins. IsEn picks the English column, and any other
            // non-Chinese language gets the Japanese column.
            foreach (var it in SelectionSources) if (it.Zh == source) return UiI18n.IsEn ? it.En : it.Ja;
            // A tag missing from the table, or a null tag, is returned unchanged, so unknown
            // sources still display in Chinese.
            return source; // 未收錄項退回原中文
        }

        /// <summary>
        /// Single-selection status line: the translated source, then the element label.
        /// </summary>
        public static string SelectionLine(string source, string label)
        {
            // The source is translated through the table; label is not translated.
            string s = SelectionSource(source);
            // Only the colon style differs: full-width in Chinese and Japanese, ASCII followed by
            // a space in English.
            return P(s + "：" + label, s + ": " + label, s + "：" + label); // label 含中文（點名／段名）原樣保留
        }

        /// <summary>
        /// Multi-selection status line built from a source tag, a count and a summary.
        /// </summary>
        public static string MultiSelectionLine(string source, int count, string summary)
        {
            // Same table-based translation of the source tag as SelectionLine.
            string s = SelectionSource(source);
            // count is printed as is, with no plural handling, so 1 gives "1 elements selected" in
            // English.
            return P($"{s}：已選取 {count} 項元件（{summary}）", $"{s}: {count} elements selected ({summary})",
                     $"{s}：{count} 個の要素を選択（{summary}）"); // summary 為已本土化之元件摘要
        }

        /// <summary>
        /// Badge text without the source or the summary.
        /// </summary>
        public static string MultiSelectedBadge(int count) => P($"已選取 {count} 項元件", $"{count} elements selected", $"{count} 個の要素を選択");

        /// <summary>
        /// Hover text giving the count, the summary and the batch actions.
        /// </summary>
        public static string MultiSelectedHover(int count, string summary)
            => P($"已框選 {count} 項（{summary}）：右側可批次開啟屬性總表或按 Delete 批次刪除",
                 $"{count} items box-selected ({summary}): open them together in the attribute table on the right, or press Delete to delete them all",
                 $"{count} 件を矩形選択（{summary}）：右側で属性一覧表を一括で開くか、Delete キーで一括削除できます");

        /// <summary>
        /// Shown when no selected item supports the horizontal attribute table.
        /// </summary>
        public static string NoTableForSelection
            => P("目前已選取之項目不含支援橫向屬性總表之陣列元件", "The selection contains no array elements that support the horizontal attribute table",
                 "選択中の項目に、横方向の属性一覧表に対応する配列要素がありません");

        /// <summary>
        /// Shown when the selected items are fixed section parameters that cannot be deleted.
        /// </summary>
        public static string SelectionNotDeletable

            => P("目前已選取之項目為固定區段參數，無法刪除元件", "The selection consists of fixed section parameters; no elements can be deleted",
                 "選択中の項目は固定セクションのパラメータのため、要素を削除できません");

        /// <summary>
        /// Starts with a space in Chinese and English so it can follow a preview list directly. The
        /// number is printed as the overall total, not as the count of items left out.
        /// </summary>
        public static string MoreItems(int total) => P($" 等共 {total} 項", $" and others ({total} in total)", $" など計 {total} 件");

        /// <summary>
        /// preview is placed between blank lines so that a multi-line list stands apart from the
        /// question and the undo note.
        /// </summary>
        public static string BatchDeleteConfirm(int count, string preview)
            => P($"確定要批次刪除已選取之 {count} 項元件？\n\n{preview}\n\n（刪除後可按 Ctrl+Z 一步復原）",
                 $"Delete the {count} selected elements?\n\n{preview}\n\n(You can undo this in one step with Ctrl+Z.)",
                 $"選択した {count} 個の要素を一括削除しますか？\n\n{preview}\n\n（削除後は Ctrl+Z で一度に元に戻せます）");

        /// <summary>
        /// Caption for the BatchDeleteConfirm dialog.
        /// </summary>
        public static string BatchDeleteCaption => P("確認批次刪除元件", "Confirm batch deletion", "要素の一括削除の確認");

        /// <summary>
        /// Undo label for a batch delete, carrying the count.
        /// </summary>
        public static string UndoBatchDelete(int count) => P($"批次刪除 {count} 項元件", $"Delete {count} elements", $"{count} 個の要素を一括削除");

        /// <summary>
        /// Status after deleting; it repeats that nothing is written to the project file until
        /// saved.
        /// </summary>
        public static string BatchDeleted(int count)
            => P($"已批次刪除 {count} 項元件（尚未寫入專案檔；可按 Ctrl+Z 復原）",
                 $"Deleted {count} elements (not yet written to the project file; Ctrl+Z to undo)",
                 $"{count} 個の要素を一括削除しました（プロジェクトファイルには未書込み。Ctrl+Z で元に戻せます）");

        /// <summary>
        /// Single-element counterpart of BatchDeleteConfirm, with the label quoted.
        /// </summary>
        public static string DeleteConfirm(string label)
            => P("確定要刪除「" + label + "」？（可按 Ctrl+Z 復原）", "Delete \"" + label + "\"? (Ctrl+Z to undo)",
                 "「" + label + "」を削除しますか？（Ctrl+Z で元に戻せます）");

        /// <summary>
        /// Caption for the single-delete dialog.
        /// </summary>
        public static string DeleteCaption => P("刪除元件", "Delete element", "要素の削除");

        /// <summary>
        /// Undo label for reversing an element's direction.
        /// </summary>
        public static string UndoReverse(string label) => P("反轉方向 " + label, "Reverse direction of " + label, label + " の向きを反転");

        /// <summary>
        /// Status after reversing: the text describes a start/end swap and path reversal that take
        /// effect after recalculation.
        /// </summary>
        public static string Reversed(string label)
            => P("已反轉「" + label + "」方向（起訖對調／路徑反轉；重算後生效，Ctrl+Z 復原）",
                 "Reversed the direction of \"" + label + "\" (start and end swapped, path reversed; takes effect after recalculation, Ctrl+Z to undo)",
                 "「" + label + "」の向きを反転しました（始点・終点の入替え／経路の反転。再計算後に反映、Ctrl+Z で元に戻せます）");

        /// <summary>
        /// Hover text naming the selected element and the "Show all" button that restores the full
        /// list.
        /// </summary>
        public static string SelectedHover(string label) => P("已選取 " + label + "：參數面板只列此元件（按「顯示全部」恢復）",
            "Selected " + label + ": the parameter panel lists only this element (click \"Show all\" to restore)", label + " を選択：パラメータパネルにはこの要素のみ表示します（「すべて表示」で元に戻ります）");

        /// <summary>
        /// Status after locating an element.
        /// </summary>
        public static string Located(string label) => P("已定位 " + label, "Located " + label, label + " の位置を表示");

        /// <summary>
        /// Shown when an item has no plan position to locate.
        /// </summary>
        public static string NothingToLocate => P("此項目沒有平面位置可定位", "This item has no plan position to locate", "この項目には表示できる平面位置がありません");

        // ---------- 右鍵選單項目（MapView.Context_*） ----------
        public static string CtxEditProps => P("✏️ 編輯此元件屬性", "✏️ Edit this element's properties", "✏️ この要素のプロパティを編集");
        /// <summary>
        /// The leading emoji are part of each label and are identical across languages, so the menu
        /// keeps the same icons in every UI language.
        /// </summary>
        public static string CtxOpenTable => P("📊 開啟同類屬性總表…", "📊 Open the attribute table for this type…", "📊 同種の属性一覧表を開く…");
        /// <summary>
        /// English says "Duplicate" where the Chinese word is literally "copy"; both refer to the
        /// same command.
        /// </summary>
        public static string CtxCopy => P("📋 複製此元件", "📋 Duplicate this element", "📋 この要素を複製");
        /// <summary>
        /// Menu item for reversing a conduit or polyline.
        /// </summary>
        public static string CtxReverse => P("⇄ 反轉管段／折線方向", "⇄ Reverse conduit / polyline direction", "⇄ 管渠・折れ線の向きを反転");
        /// <summary>
        /// Menu item for zooming to the element.
        /// </summary>
        public static string CtxZoom => P("🔍 縮放至此元件", "🔍 Zoom to this element", "🔍 この要素にズーム");
        /// <summary>
        /// Menu item for deleting the element.
        /// </summary>
        public static string CtxDelete => P("🗑 刪除此元件", "🗑 Delete this element", "🗑 この要素を削除");
        /// <summary>
        /// Count-free form; CtxBatchTableN is the form that carries the number of selected items.
        /// </summary>
        public static string CtxBatchTable => P("📊 批次表格編輯已選項目…", "📊 Batch-edit the selected items in a table…", "📊 選択項目を表で一括編集…");
        /// <summary>
        /// Count-free counterpart of CtxBatchDeleteN.
        /// </summary>
        public static string CtxBatchDelete => P("🗑 批次刪除已選項目…", "🗑 Delete the selected items…", "🗑 選択項目を一括削除…");

        /// <summary>多選選單項目主標（已選 N 項）。</summary>
        public static string CtxBatchTableN(int count) => P($"📊 批次表格編輯已選 {count} 項…", $"📊 Batch-edit the {count} selected items in a table…",
            $"📊 選択した {count} 件を表で一括編集…");

        /// <summary>
        /// Batch-delete menu item carrying the selected count, like CtxBatchTableN.
        /// </summary>
        public static string CtxBatchDeleteN(int count) => P($"🗑 批次刪除已選 {count} 項…", $"🗑 Delete the {count} selected items…", $"🗑 選択した {count} 件を一括削除…");
        /// <summary>
        /// Menu item for adding a manhole or node at the clicked point.
        /// </summary>
        public static string CtxAddNode => P("📍 在此新增人孔／節點…", "📍 Add a manhole / node here…", "📍 ここにマンホール・節点を追加…");
        /// <summary>
        /// Menu item for adding a survey point, borehole or point inflow.
        /// </summary>
        public static string CtxAddPoint => P("📌 在此新增測點／鑽孔／點源入流…", "📌 Add a survey point / borehole / point inflow here…", "📌 ここに測点・ボーリング・点流入を追加…");
        /// <summary>
        /// Menu item that starts a conduit or flow-path polyline.
        /// </summary>
        public static string CtxDrawLine => P("〰️ 開始繪製管渠／流路折線", "〰️ Start drawing a conduit / flow path polyline", "〰️ 管渠・流路の折れ線を描画");
        /// <summary>
        /// Menu item that starts a catchment or zone polygon.
        /// </summary>
        public static string CtxDrawPolygon => P("⬠ 開始繪製集水區／分區多邊形", "⬠ Start drawing a catchment / zone polygon", "⬠ 集水区・区域の多角形を描画");
        /// <summary>
        /// Menu item that starts a cross-section line.
        /// </summary>
        public static string CtxDrawProfile => P("📈 開始繪製橫斷面剖面線", "📈 Start drawing a cross-section line", "📈 横断面の断面線を描画");

        // ---------- 查詢淹水過程（FloodProbeTool／接入 MapView） ----------

        /// <summary>
        /// 右鍵選單項目「查詢此點淹水歷線（水深／流速曲線）…」。
        /// </summary>
        public static string CtxFloodProbe
            => P("🌊 查詢此點淹水歷線（水深／流速曲線）…", "🌊 Flood hydrograph at this point (depth / velocity curves)…",
                 "🌊 この地点の浸水ハイドログラフ（水深・流速曲線）…");

        /// <summary>
        /// 尚無二維淹水模擬結果時之右鍵項目。
        /// </summary>
        public static string CtxFloodProbeDisabled
            => P("🌊 查詢此點淹水歷線（需先完成二維淹水計算）", "🌊 Flood hydrograph at this point (run the 2D flood calculation first)",
                 "🌊 この地点の浸水ハイドログラフ（先に二次元浸水計算が必要）");

        /// <summary>
        /// 「查詢淹水過程」按鈕與右鍵項目共用之提示。
        /// </summary>
        public static string CtxFloodProbeTip
            => P("讀取此座標所在二維淹水網格於各輸出時步之水深 h(t) 與流速 v(t)，繪製雙軸歷線圖與最大水深／達峰時間摘要",
                 "Reads the depth h(t) and velocity v(t) of the 2D flood grid cell at this coordinate for every output step and plots a dual-axis hydrograph with a summary of the maximum depth and time to peak",
                 "この座標の二次元浸水格子における各出力時刻の水深 h(t) と流速 v(t) を読み取り、2 軸のハイドログラフと最大水深・ピーク到達時刻の概要を描画します");

        /// <summary>
        /// Menu item for showing the full extent.
        /// </summary>
        public static string CtxFitAll => P("🗺️ 顯示全圖範圍", "🗺️ Zoom to full extent", "🗺️ 全体を表示");
        /// <summary>
        /// Coordinates are copied in E, N order, matching the order used in the Goto prompts.
        /// </summary>
        public static string CtxCopyCoord => P("📋 複製此處座標（E, N）", "📋 Copy coordinates here (E, N)", "📋 この位置の座標をコピー（E, N）");

        /// <summary>複製座標後之確認列。</summary>
        public static string CoordCopied(string crs, double x, double y)
            => P($"已複製 {crs} 座標：{x:0.00}, {y:0.00}", $"Copied {crs} coordinates: {x:0.00}, {y:0.00}", $"{crs} 座標をコピーしました：{x:0.00}, {y:0.00}");

        /// <summary>右鍵選單後綴「｜地面 X.XX m」。</summary>
        public static string CtxGround(double z) => P($"｜地面 {z:0.00} m", $" | ground {z:0.00} m", $"｜地盤 {z:0.00} m");

        /// <summary>右鍵選單的元件列（🎯 元件：…）。</summary>
        public static string CtxElementHeader(string label) => P("🎯 元件：" + label, "🎯 Element: " + label, "🎯 要素：" + label);

        /// <summary>複製座標失敗。</summary>
        public static string ClipboardFailed => P("無法寫入剪貼簿", "Could not write to the clipboard", "クリップボードに書き込めません");

        /// <summary>
        /// Menu item for opening the detailed hydrograph window.
        /// </summary>
        public static string ProbePopout => P("🗗 彈出詳細歷線視窗…", "🗗 Open detailed hydrograph window…", "🗗 詳細ハイドログラフを別ウィンドウで開く…");
        /// <summary>
        /// Tooltip for ProbePopout, describing the KPI cards, case switching and export.
        /// </summary>
        public static string ProbePopoutTip
            => P("開啟獨立視窗檢視完整 KPI 指標卡、切換各重現期情境並匯出 PNG／CSV",
                 "Opens a separate window with all KPI cards, switching between return-period cases and PNG/CSV export",
                 "別ウィンドウで KPI 指標カードを確認し、再現期間ごとのケース切替と PNG／CSV 出力を行います");

        /// <summary>
        /// Button label; ProbeCopyCsvTip describes what it copies.
        /// </summary>
        public static string ProbeCopyCsv => P("📋 複製 CSV", "📋 Copy CSV", "📋 CSV をコピー");

        /// <summary>
        /// Tooltip text that describes copying the depth and velocity time series at this
        /// coordinate to the clipboard.
        /// </summary>
        public static string ProbeCopyCsvTip
            => P("將此座標逐時水深與流速時間序列複製至剪貼簿（可直接貼入 Excel）",
                 "Copies the depth and velocity time series at this coordinate to the clipboard (can be pasted directly into Excel)",
                 "この座標の水深・流速の時系列をクリップボードにコピーします（Excel にそのまま貼り付け可能）");

        /// <summary>
        /// The probe coordinates use one decimal, matching the other probe messages.
        /// </summary>
        public static string ProbeCsvCopied(double x, double y)
            => P($"已複製探針點 (E {x:0.0}, N {y:0.0}) 逐時淹水數據至剪貼簿", $"Copied the flood time series of the probe point (E {x:0.0}, N {y:0.0}) to the clipboard",
                 $"プローブ点 (E {x:0.0}, N {y:0.0}) の時系列浸水データをクリップボードにコピーしました");

        /// <summary>
        /// The text names [flood2d] and F5 as the way to obtain results.
        /// </summary>
        public static string NoFloodResults
            => P("尚無二維淹水模擬結果：請確認專案設定 [flood2d] 並按 F5 完成計算後，即可點擊任意座標查詢水深／流速歷線",
                 "No 2D flood results yet: make sure the project has [flood2d] and run the calculation with F5; then click any point to query the depth/velocity hydrographs",
                 "二次元浸水の計算結果がありません：プロジェクトに [flood2d] が設定されていることを確認して F5 で計算を完了すると、任意の座標で水深・流速のハイドログラフを照会できます");

        /// <summary>
        /// Status-bar form, printing the coordinates with one decimal.
        /// </summary>
        public static string ProbeOutsideStatus(double x, double y)
            => P($"座標 E {x:0.0}、N {y:0.0} 位於二維淹水計算網格範圍外", $"Coordinates E {x:0.0}, N {y:0.0} are outside the 2D flood computation grid",
                 $"座標 E {x:0.0}、N {y:0.0} は二次元浸水の計算格子の範囲外です");

        /// <summary>
        /// Shorter hover form of ProbeOutsideStatus.
        /// </summary>
        public static string ProbeOutsideHover(double x, double y)
            => P($"E {x:0.0}、N {y:0.0} 位於二維淹水網格範圍外", $"E {x:0.0}, N {y:0.0} is outside the 2D flood grid", $"E {x:0.0}、N {y:0.0} は二次元浸水格子の範囲外です");

        /// <summary>
        /// ground arrives as a preformatted string, so the caller chooses its precision or a "no
        /// terrain" wording. All times are in minutes.
        /// </summary>
        public static string ProbeInfo(double x, double y, int grid, string ground, double? arrivalMin,
                                       double maxDepth, double peakDepthMin, double maxVel, double peakVelMin, double durationMin, double hazard)
        {
            // A null arrivalMin leaves out the flooding-onset clause; its separator belongs to the
            // clause so nothing dangles.
            string arrivalPart = arrivalMin != null
                ? P($"起淹 {arrivalMin.Value:0.0} min、", $"flooding starts at {arrivalMin.Value:0.0} min, ", $"浸水開始 {arrivalMin.Value:0.0} min、")
                : "";
            // The precision differs by quantity: depth and hazard use three decimals, velocity
            // two, and times one. For example hmax 0.4567 prints 0.457 m.
            return P($"🌊 淹水歷線探針［E {x:0.0}, N {y:0.0}｜網格 #{grid}｜地面 {ground}］：最大水深 hmax = {maxDepth:0.000} m（達峰 {peakDepthMin:0.0} min）｜最大流速 vmax = {maxVel:0.00} m/s（達峰 {peakVelMin:0.0} min）｜{arrivalPart}淹水延時 {durationMin:0.0} min｜最大涉水危險度 h·v = {hazard:0.000} m²/s",
                     $"🌊 Flood hydrograph probe [E {x:0.0}, N {y:0.0} | cell #{grid} | ground {ground}]: max depth hmax = {maxDepth:0.000} m (peak at {peakDepthMin:0.0} min) | max velocity vmax = {maxVel:0.00} m/s (peak at {peakVelMin:0.0} min) | {arrivalPart}flood duration {durationMin:0.0} min | max wading hazard h·v = {hazard:0.000} m²/s",
                     $"🌊 浸水ハイドログラフプローブ［E {x:0.0}, N {y:0.0}｜格子 #{grid}｜地盤 {ground}］：最大水深 hmax = {maxDepth:0.000} m（ピーク {peakDepthMin:0.0} min）｜最大流速 vmax = {maxVel:0.00} m/s（ピーク {peakVelMin:0.0} min）｜{arrivalPart}浸水継続時間 {durationMin:0.0} min｜最大歩行危険度 h·v = {hazard:0.000} m²/s");
        }

        /// <summary>
        /// Hover text summarising the probe: hmax with the time it is reached, and vmax.
        /// </summary>
        public static string ProbeHover(double x, double y, double maxDepth, double peakDepthMin, double maxVel)
            => P($"淹水探針 E {x:0.0}, N {y:0.0}：hmax = {maxDepth:0.000} m (@ {peakDepthMin:0.0} min)，vmax = {maxVel:0.00} m/s",
                 $"Flood probe E {x:0.0}, N {y:0.0}: hmax = {maxDepth:0.000} m (@ {peakDepthMin:0.0} min), vmax = {maxVel:0.00} m/s",
                 $"浸水プローブ E {x:0.0}, N {y:0.0}：hmax = {maxDepth:0.000} m (@ {peakDepthMin:0.0} min)、vmax = {maxVel:0.00} m/s");

        /// <summary>
        /// The Chinese variant uses caseName as given, while English and Japanese pass it through
        /// CoreText.En / CoreText.Ja. Both conversions run on every call because P's arguments are
        /// built eagerly.
        /// </summary>
        public static string SeriesDepth(string caseName)
            => P(caseName + " 水深 h (m)", CoreText.En(caseName) + " depth h (m)", CoreText.Ja(caseName) + " 水深 h (m)");

        /// <summary>
        /// Velocity counterpart of SeriesDepth, with the same caseName handling.
        /// </summary>
        public static string SeriesVelocity(string caseName)
            => P(caseName + " 流速 v (m/s)", CoreText.En(caseName) + " velocity v (m/s)", CoreText.Ja(caseName) + " 流速 v (m/s)");

        /// <summary>
        /// Chart marker text for the flooding-onset time.
        /// </summary>
        public static string ArrivalMark(double min) => P($"起淹 {min:0.0} min", $"Flooding starts {min:0.0} min", $"浸水開始 {min:0.0} min");

        /// <summary>
        /// Chart title; caseName gets the same per-language conversion as the series labels.
        /// </summary>
        public static string ProbeChartTitle(double x, double y, string caseName)
            => P($"點位淹水歷線（E {x:0.0}, N {y:0.0}｜{caseName}）", $"Point flood hydrograph (E {x:0.0}, N {y:0.0} | {CoreText.En(caseName)})",
                 $"地点の浸水ハイドログラフ（E {x:0.0}, N {y:0.0}｜{CoreText.Ja(caseName)}）");

        /// <summary>
        /// Horizontal-axis title of the probe chart, in minutes.
        /// </summary>
        public static string ProbeXTitle => P("模擬時間 (min)", "Simulation time (min)", "計算時間 (min)");
        /// <summary>
        /// Primary vertical-axis title for depth.
        /// </summary>
        public static string ProbeYTitle => P("淹水深度 h (m)", "Flood depth h (m)", "浸水深 h (m)");
        /// <summary>
        /// Secondary vertical-axis title, for the velocity series.
        /// </summary>
        public static string ProbeY2Title => P("流速 v (m/s)", "Velocity v (m/s)", "流速 v (m/s)");

        /// <summary>探針點 CSV 匯出之檔頭註解（# 開頭為註解行）。</summary>
        public static string CsvHeaderComment(double x, double y, int grid, string ground)
            => P($"# 探針座標 TWD97 TM2: E={x:0.00}, N={y:0.00}, 網格=#{grid}, 地面高程={ground}",
                 $"# Probe coordinates TWD97 TM2: E={x:0.00}, N={y:0.00}, cell=#{grid}, ground elevation={ground}",
                 $"# プローブ座標 TWD97 TM2: E={x:0.00}, N={y:0.00}, 格子=#{grid}, 地盤高={ground}");

        /// <summary>
        /// Window title with the probe coordinates at one decimal.
        /// </summary>
        public static string ProbeWindowTitle(double x, double y)
            => P($"🌊 二維淹水點位歷線探針 — E {x:0.0}, N {y:0.0}", $"🌊 2D flood point hydrograph probe — E {x:0.0}, N {y:0.0}",
                 $"🌊 二次元浸水 地点ハイドログラフプローブ — E {x:0.0}, N {y:0.0}");

        /// <summary>
        /// Button label in the detailed window; its confirmation is ProbeTimeSeriesCopied.
        /// </summary>
        public static string ProbeCopyTimeSeriesCsv => P("📋 複製逐時 CSV", "📋 Copy time-series CSV", "📋 時系列 CSV をコピー");

        /// <summary>
        /// Confirmation shown after the time-series CSV is copied.
        /// </summary>
        public static string ProbeTimeSeriesCopied
            => P("已複製此點逐時水深／流速 CSV 至剪貼簿", "Copied the depth/velocity time-series CSV of this point to the clipboard",
                 "この地点の水深・流速の時系列 CSV をクリップボードにコピーしました");

        /// <summary>
        /// cell uses "0.#", so a 10 m grid prints "10" and 2.5 prints "2.5".
        /// </summary>
        public static string ProbeLocation(double x, double y, int grid, double cell)
            => P($"📍 TWD97 TM2：E {x:0.00} m, N {y:0.00} m（網格 #{grid}，格距 {cell:0.#} m）",
                 $"📍 TWD97 TM2: E {x:0.00} m, N {y:0.00} m (cell #{grid}, cell size {cell:0.#} m)",
                 $"📍 TWD97 TM2：E {x:0.00} m, N {y:0.00} m（格子 #{grid}、格子間隔 {cell:0.#} m）");

        /// <summary>
        /// Prefix for the case selector.
        /// </summary>
        public static string CaseLabel => P("情境：", "Case:", "ケース：");
        public static string KpiGround => P("地面高程 z", "Ground elevation z", "地盤高 z");
        /// <summary>
        /// Formats the maximum water level with two decimals.
        /// </summary>
        public static string KpiMaxWaterLevel(double level) => P($"最高水位 {level:0.00} m", $"Max water level {level:0.00} m", $"最高水位 {level:0.00} m");
        /// <summary>
        /// Text shown in place of a ground value when there is no terrain data.
        /// </summary>
        public static string KpiNoTerrain => P("無地形資料", "No terrain data", "地形データなし");
        public static string KpiMaxDepth => P("最大水深 hmax", "Max depth hmax", "最大水深 hmax");
        /// <summary>
        /// The 30 cm figure is literal text; nothing in this class compares a depth against it, so
        /// if the cut-off changes, all three strings need the new figure.
        /// </summary>
        public static string KpiDepthFlood30 => P("⚠️ 達 30 cm 積淹水門檻", "⚠️ Reaches the 30 cm flooding threshold", "⚠️ 浸水基準 30 cm に到達");
        /// <summary>
        /// Label for shallow ponding below 30 cm.
        /// </summary>
        public static string KpiDepthShallow => P("淺層積水 (<30 cm)", "Shallow ponding (<30 cm)", "浅い湛水 (<30 cm)");
        /// <summary>
        /// Label for no significant flooding.
        /// </summary>
        public static string KpiDepthNone => P("未明顯積淹", "No significant flooding", "顕著な浸水なし");
        /// <summary>
        /// KPI label for the time of peak depth.
        /// </summary>
        public static string KpiPeakTime => P("水深達峰時刻", "Time of peak depth", "水深ピーク時刻");
        /// <summary>
        /// KPI text for the flooding-onset time.
        /// </summary>
        public static string KpiArrival(double min) => P($"起淹時刻 {min:0.0} min", $"Flooding starts {min:0.0} min", $"浸水開始時刻 {min:0.0} min");
        /// <summary>
        /// The 1 cm onset figure is wording only, like the 30 cm and 5 cm figures nearby.
        /// </summary>
        public static string KpiNoArrival => P("未達 1 cm 起淹門檻", "Below the 1 cm flooding-onset threshold", "浸水開始基準 1 cm 未満");
        /// <summary>
        /// KPI label for maximum velocity.
        /// </summary>
        public static string KpiMaxVelocity => P("最大流速 vmax", "Max velocity vmax", "最大流速 vmax");
        /// <summary>
        /// KPI text for the time of peak velocity.
        /// </summary>
        public static string KpiVelocityPeak(double min) => P($"流速達峰 {min:0.0} min", $"Velocity peak {min:0.0} min", $"流速ピーク {min:0.0} min");
        /// <summary>
        /// KPI label for flood duration; the 5 cm threshold appears only in this text.
        /// </summary>
        public static string KpiDuration => P("淹水延時 (≥5cm)", "Flood duration (≥5cm)", "浸水継続時間 (≥5cm)");
        /// <summary>
        /// steps is printed as is, with no plural handling.
        /// </summary>
        public static string KpiOutputSteps(int steps) => P($"共 {steps} 個輸出時步", $"{steps} output steps", $"出力時刻 {steps} 個");
        /// <summary>
        /// The three hazard labels are graded high, caution and low; this class does not hold the
        /// h·v limits between them.
        /// </summary>
        public static string KpiHazardHigh => P("⚠️ 行人／車輛高危險", "⚠️ High hazard for pedestrians / vehicles", "⚠️ 歩行者・車両に高い危険");
        /// <summary>
        /// Middle hazard grade.
        /// </summary>
        public static string KpiHazardCaution => P("⚠️ 涉水需注意安全", "⚠️ Caution when wading", "⚠️ 歩行時は安全に注意");
        /// <summary>
        /// Lowest hazard grade.
        /// </summary>
        public static string KpiHazardLow => P("低涉水風險", "Low wading risk", "歩行危険度は低い");
        /// <summary>
        /// Label for the wading hazard h·v value.
        /// </summary>
        public static string KpiHazard => P("涉水危險度 h·v", "Wading hazard h·v", "歩行危険度 h·v");

        // ---------- 剖面導引列（SectionCanvas.RebuildChips） ----------

        public static string ChipTrialSurfaces => P("試算滑動面", "Trial surfaces", "試行すべり面");

        /// <summary>
        /// Tooltip for the trial-surface chip.
        /// </summary>
        public static string ChipTrialSurfacesTip
            => P("滑鼠移近圓心安全係數雲圖或試算面即顯示該試算滑動圓弧、FS、半徑 R 與最大深度 Dmax（檢驗貼坡表皮假極值）；左鍵點擊圓心可鎖定比對",
                 "Hover over the centre factor-of-safety map or a trial surface to show that trial slip circle, FS, radius R and maximum depth Dmax (to check for shallow skin-slip false minima); left-click a centre to pin it for comparison",
                 "中心点の安全率分布図または試行面にマウスを近づけると、その試行すべり円弧、FS、半径 R、最大深さ Dmax を表示します（表層すべりによる見かけの極値の確認）。中心点を左クリックすると固定して比較できます");

        /// <summary>
        /// Japanese reuses the Chinese characters for "envelope" unchanged.
        /// </summary>
        public static string ChipEnvelope => P("包絡網", "Envelope", "包絡網");

        /// <summary>
        /// Tooltip for the envelope chip.
        /// </summary>
        public static string ChipEnvelopeTip
            => P("於邊坡剖面背景繪出代表性試算滑動圓弧分布包絡網，檢視格網搜尋涵蓋深度與空間範圍",
                 "Draws an envelope of representative trial slip circles behind the slope section to show the depth and extent covered by the grid search",
                 "斜面断面の背景に代表的な試行すべり円弧の分布包絡網を描き、格子探索がカバーする深さと範囲を確認します");

        // ---------- 右鍵選單（SectionCanvas.BuildBackgroundMenu／DisplayName） ----------

        public static string SecCoordHeader(double x, double z)
            => P($"📐 剖面座標：x = {x:0.00} m, z = {z:0.00} m", $"📐 Section coordinates: x = {x:0.00} m, z = {z:0.00} m", $"📐 断面座標：x = {x:0.00} m, z = {z:0.00} m");

        /// <summary>支撐構件無名稱時之編號備援。</summary>
        public static string SupportFallback(int no) => P($"支撐 #{no}", $"Support #{no}", $"支保工 #{no}");

        /// <summary>
        /// The section-canvas menu items quote label in every language, as the map menu items do.
        /// </summary>
        public static string SecEditSupport(string label) => P("🎯 編輯「" + label + "」專屬屬性", "🎯 Edit the properties of \"" + label + "\"", "🎯 「" + label + "」のプロパティを編集");
        /// <summary>
        /// Opens the support attribute table.
        /// </summary>
        public static string SecOpenSupportTable => P("📊 開啟支撐構件屬性總表…", "📊 Open the support attribute table…", "📊 支保工の属性一覧表を開く…");
        /// <summary>
        /// Duplicates the labelled support.
        /// </summary>
        public static string SecCopy(string label) => P("📋 複製「" + label + "」", "📋 Duplicate \"" + label + "\"", "📋 「" + label + "」を複製");
        /// <summary>
        /// Deletes the labelled support.
        /// </summary>
        public static string SecDelete(string label) => P("🗑 刪除「" + label + "」", "🗑 Delete \"" + label + "\"", "🗑 「" + label + "」を削除");
        /// <summary>
        /// Edits the labelled element's property form.
        /// </summary>
        public static string SecEditElement(string label) => P("✏️ 編輯「" + label + "」屬性表單", "✏️ Edit the property form of \"" + label + "\"", "✏️ 「" + label + "」のプロパティフォームを編集");
        /// <summary>
        /// Duplicates this section element.
        /// </summary>
        public static string SecCopyElement(string label) => P("📋 複製此剖面元件（" + label + "）", "📋 Duplicate this section element (" + label + ")", "📋 この断面要素を複製（" + label + "）");
        /// <summary>
        /// Edits the section geometry control points.
        /// </summary>
        public static string SecEditGeometry => P("✏️ 編輯剖面幾何控制點", "✏️ Edit section geometry control points", "✏️ 断面ジオメトリの制御点を編集");
        /// <summary>
        /// SecPinTrial and SecUnpinTrial form a pair of opposite actions on the same trial slip
        /// surface.
        /// </summary>
        public static string SecPinTrial => P("📌 鎖定此處最近之試算滑動面", "📌 Pin the nearest trial slip surface here", "📌 この位置に最も近い試行すべり面を固定");
        /// <summary>
        /// Releases the pinned trial slip surface.
        /// </summary>
        public static string SecUnpinTrial => P("🔓 解除鎖定試算滑動面", "🔓 Unpin the trial slip surface", "🔓 試行すべり面の固定を解除");
        /// <summary>
        /// Shows the trial-surface envelope.
        /// </summary>
        public static string SecShowEnvelope => P("🕸️ 顯示試算滑動面分布包絡網", "🕸️ Show the trial slip surface envelope", "🕸️ 試行すべり面の分布包絡網を表示");
        /// <summary>
        /// Shows the centre factor-of-safety map.
        /// </summary>
        public static string SecShowFsMap => P("🗺️ 顯示圓心安全係數雲圖", "🗺️ Show the centre factor-of-safety map", "🗺️ 中心点の安全率分布図を表示");
        /// <summary>
        /// Resets the view to the full section.
        /// </summary>
        public static string SecResetView => P("🔍 復原全剖面視圖", "🔍 Reset to the full section view", "🔍 断面全体の表示に戻す");
        /// <summary>
        /// The 300 DPI figure is fixed in the label text.
        /// </summary>
        public static string SecCopyFigure => P("🖼️ 複製 300 DPI 報告圖至剪貼簿", "🖼️ Copy a 300 DPI report figure to the clipboard", "🖼️ 300 DPI の報告用図をクリップボードにコピー");
        /// <summary>
        /// Section coordinates are copied in (x, z) order, unlike the map's E, N order.
        /// </summary>
        public static string SecCopyCoord => P("📋 複製此處剖面座標 (x, z)", "📋 Copy section coordinates here (x, z)", "📋 この位置の断面座標をコピー (x, z)");

        /// <summary>剖面座標複製後之確認列。</summary>
        public static string SecCoordCopied(double x, double z)
            => P($"已複製剖面座標：{x:0.00}, {z:0.00}", $"Copied section coordinates: {x:0.00}, {z:0.00}", $"断面座標をコピーしました：{x:0.00}, {z:0.00}");

        /// <summary>選取來源之三語對照（中文為原輸出字串）。</summary>
        private static readonly (string Zh, string En, string Ja)[] SelectionSources =
        {
            ("地圖選取", "Map selection", "地図選択"),
            ("地圖多選", "Map multi-select", "地図複数選択"),
            ("地圖框選", "Map box select", "地図矩形選択"),
            ("剖面框選", "Section box select", "断面矩形選択"),
            ("剖面選取", "Section selection", "断面選択"),
            ("拓樸診斷", "Topology check", "トポロジー診断"),
            ("檢核定位", "Check location", "照査位置"),
            ("模型樹選取", "Model tree selection", "モデルツリー選択"),
            ("複製選取", "Duplicated selection", "複製後の選択"),
            ("3D 選取", "3D selection", "3D 選択"),
        };
    }
}
