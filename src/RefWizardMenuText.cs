/*
 * Supplies the Chinese, English and Japanese text for the nearby-reference-data menu, the
 * cadastral overlay button and its menu, and the survey drawing cleanup and DXF/DWG overlay
 * entries. As in RefPickText, every member sends its zh, en and ja variants through P to
 * UiI18n.Pick, and each property is recomputed on every read. Failure messages append the raw
 * error text untranslated. Applied joins a caller-supplied summary list into a single message.
 */
using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// 「查鄰近參考資料」選單、地籍套繪與測量髒圖清理相關之三語介面文字。
/// </summary>
internal static class RefWizardMenuText
{
    /// <summary>
    /// Every member must keep the argument order zh, en, ja.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string MenuNearbyHere => P("查鄰近參考資料（此處）…", "Nearby reference data (here)…", "近傍参照データの検索（この地点）…");
    /// <summary>
    /// The tooltip's note that checked items are written to the project and can be undone matches
    /// the Ctrl+Z hint in Applied.
    /// </summary>
    public static string MenuNearbyTip => P("最近之水利署 Horner 測站、年平均降雨量測站；Rm 地名搜尋；耐震規範震區係數查表；國土利用 93⇄103 類碼 CN 對照；測量髒圖健檢（勾選後寫入專案，可復原）", "Nearest WRA Horner stations and mean annual rainfall stations; Rm place-name search; seismic code zone coefficient lookup; land use 93⇄103 class code CN crosswalk; survey drawing health check (checked items are written to the project and can be undone)", "最寄りの水利署 Horner 観測所・年平均降水量観測所、Rm 地名検索、耐震基準の地震地域係数表引き、国土利用 93⇄103 分類コードの CN 対照、測量図面の健全性チェック（チェックした項目をプロジェクトに書き込み、元に戻せます）");
    public static string CadastralButton => P("🗺️ 地籍套繪 ▾", "🗺️ Cadastral overlay ▾", "🗺️ 地籍図重ね合わせ ▾");
    /// <summary>
    /// count is printed inside parentheses in all three variants. The plain CadastralButton
    /// supplies the label without a count.
    /// </summary>
    public static string CadastralButtonActive(int count) => P($"🗺️ 地籍套繪 ({count}) ▾", $"🗺️ Cadastral overlay ({count}) ▾", $"🗺️ 地籍図重ね合わせ ({count}) ▾");
    public static string CadastralButtonTip => P("免轉檔直接半透明套繪內政部國土測繪中心公開「地籍圖（DMAPS 宗地界址與地號）」與「段籍圖（LANDSECT 地段界線）」（依畫面範圍快取，界址僅供規劃參考）", "Overlays the public “cadastral map (DMAPS parcel boundaries and lot numbers)” and “land section map (LANDSECT section boundaries)” of the National Land Surveying and Mapping Center (NLSC), MOI, semi-transparently without conversion (cached by view extent; boundaries are for planning reference only)", "変換不要で、内政部国土測絵センター公開の「地籍図（DMAPS 筆界と地番）」と「段籍図（LANDSECT 地段境界）」を半透明で重ね合わせます（表示範囲ごとにキャッシュ。境界は計画の参考用）");
    public static string CleanButton => P("🧹 髒圖健檢／DWG…", "🧹 Drawing check / DWG…", "🧹 図面チェック／DWG…");
    public static string CleanButtonTip => P("測量地形髒圖健檢與自動清理（剔除 Z=0／離群刺點、合併微米贅點、縫合斷線去扭結、擷取 DXF 高程文字轉 3D 測點）及原生 .dwg 離線轉檔引導", "Survey topographic drawing health check and auto-cleanup (removes Z=0 points and outlier spikes, merges micro-duplicate points, stitches broken lines and untwists polygons, extracts DXF elevation labels as 3D survey points) and offline conversion guide for native .dwg", "測量地形図の健全性チェックと自動クリーンアップ（Z=0・外れ値スパイク点の除去、微小重複点の統合、断線の接合とねじれ解消、DXF 標高文字の 3D 測点化）およびネイティブ .dwg のオフライン変換ガイド");
    public static string MenuSurveyClean => P("🧹 測量髒圖健檢與 DXF／DWG 清理精靈…", "🧹 Survey drawing health check & DXF/DWG cleanup wizard…", "🧹 測量図面の健全性チェック・DXF／DWG クリーンアップウィザード…");
    public static string MenuSurveyCleanTip => P("自動診斷並清理 Z=0 零高程、離群刺點、過密重複點、斷線自相交，擷取 DXF 高程文字轉 3D 測點，並支援原生 .dwg 離線轉檔引導", "Automatically diagnoses and cleans Z=0 zero elevations, outlier spikes, over-dense duplicate points and broken or self-intersecting lines, extracts DXF elevation labels as 3D survey points, and guides offline conversion of native .dwg", "Z=0 の標高ゼロ点、外れ値スパイク点、過密な重複点、断線・自己交差を自動診断・クリーンアップし、DXF 標高文字を 3D 測点に変換します。ネイティブ .dwg のオフライン変換ガイドにも対応しています");
    public static string MenuCadOverlay => P("📂 加入 DXF／DWG 測量圖疊圖（含 ODA 自動轉檔引導）…", "📂 Add DXF/DWG survey drawing overlay (with ODA auto-conversion guide)…", "📂 DXF／DWG 測量図をオーバーレイに追加（ODA 自動変換ガイド付き）…");
    public static string MenuCadOverlayTip => P("選取 .dxf 或原生 .dwg 疊加至地圖；選取 .dwg 時若本機已裝 ODA File Converter 自動離線轉檔，否則開啟轉檔引導", "Choose a .dxf or native .dwg to overlay on the map; a .dwg is converted offline automatically if ODA File Converter is installed on this computer, otherwise the conversion guide opens", ".dxf またはネイティブ .dwg を選択して地図に重ねます。.dwg の場合、本機に ODA File Converter があれば自動でオフライン変換し、なければ変換ガイドを開きます");
    public static string MenuCadastral => P("🗺️ 套繪國土測繪中心地籍圖／段籍圖", "🗺️ Overlay NLSC cadastral / land section maps", "🗺️ 国土測絵センターの地籍図／段籍図を重ね合わせ");
    public static string MenuCadastralTip => P("直接串接內政部國土測繪中心公開 WMTS 圖磚（DMAPS 地籍圖、LANDSECT 段籍圖）半透明疊加核對地號與毗鄰界址", "Connects directly to the public WMTS tiles of the National Land Surveying and Mapping Center (NLSC), MOI (DMAPS cadastral map, LANDSECT land section map) and overlays them semi-transparently to check lot numbers and adjoining boundaries", "内政部国土測絵センター公開の WMTS タイル（DMAPS 地籍図、LANDSECT 段籍図）に直接接続し、半透明で重ねて地番と隣接境界を確認します");
    public static string MenuDmaps => P("套繪地籍圖（DMAPS：宗地界址線與地號，放大至基地可見地號）", "Overlay cadastral map (DMAPS: parcel boundaries and lot numbers; zoom in to the site to see lot numbers)", "地籍図を重ね合わせ（DMAPS：筆界線と地番。敷地まで拡大すると地番を表示）");
    public static string MenuLandsect => P("套繪段籍圖（LANDSECT：地段外圍界線與段名）", "Overlay land section map (LANDSECT: section outlines and section names)", "段籍図を重ね合わせ（LANDSECT：地段の外周境界と段名）");
    public static string MenuKillWhite => P("去除純白背景透明疊加（推薦：避免遮蔽正射航照影像）", "Make the pure white background transparent (recommended: avoids hiding the orthophoto)", "純白の背景を透過して重ね合わせ（推奨：オルソ画像を隠さない）");
    public static string MenuOpacity45 => P("套繪不透明度：45%（淡雅背景）", "Overlay opacity: 45% (subtle)", "重ね合わせの不透明度：45%（淡い背景）");
    public static string MenuOpacity75 => P("套繪不透明度：75%（標準清晰）", "Overlay opacity: 75% (standard)", "重ね合わせの不透明度：75%（標準）");
    public static string MenuOpacity95 => P("套繪不透明度：95%（高對比界址）", "Overlay opacity: 95% (high-contrast boundaries)", "重ね合わせの不透明度：95%（境界を高コントラスト）");
    public static string MenuClearCadastral => P("關閉全部地籍／段籍套繪", "Turn off all cadastral / land section overlays", "地籍図／段籍図の重ね合わせをすべてオフ");
    public static string OverlayNameDmaps => P("地籍圖(DMAPS)", "Cadastral map (DMAPS)", "地籍図(DMAPS)");
    public static string OverlayNameLandsect => P("段籍圖(LANDSECT)", "Land section map (LANDSECT)", "段籍図(LANDSECT)");
    /// <summary>
    /// This is the separator placed between overlay names: a full-width plus in zh and ja and a
    /// spaced plus in English. Joining OverlayNameDmaps and OverlayNameLandsect with it reads
    /// "Cadastral map (DMAPS) + Land section map (LANDSECT)" in English.
    /// </summary>
    public static string OverlayJoin => P("＋", " + ", "＋");
    /// <summary>
    /// names and attribution are inserted unchanged; a combined names value can be built with
    /// OverlayJoin.
    /// </summary>
    public static string OverlayApplied(string names, string attribution) => P($"已套繪：{names}（{attribution}；放大至基地比例尺即可檢視地號與界址線）", $"Overlaid: {names} ({attribution}; zoom in to site scale to see lot numbers and boundary lines)", $"重ね合わせ中：{names}（{attribution}；敷地の縮尺まで拡大すると地番と境界線を表示）");
    /// <summary>
    /// error is appended as-is in all three variants, so it keeps whatever language it already has.
    /// RefDataReadFailed and WriteFailed do the same.
    /// </summary>
    public static string CleanerOpenFailed(string error) => P("無法開啟測量髒圖清理精靈：" + error, "Cannot open the survey drawing cleanup wizard: " + error, "測量図面クリーンアップウィザードを開けません：" + error);
    public static string CadOverlayOpenTitle => P("加入 CAD 測量圖／地籍圖疊圖（支援 .dxf 與 ODA 離線轉檔之 .dwg）", "Add CAD survey / cadastral drawing overlay (.dxf, or .dwg via ODA offline conversion)", "CAD 測量図／地籍図をオーバーレイに追加（.dxf と ODA オフライン変換による .dwg に対応）");
    /// <summary>
    /// Uses the file-dialog filter format: description|pattern pairs joined by |, with patterns
    /// inside one pair separated by ;. The three pairs are CAD drawings, all supported overlays and
    /// all files. Only the descriptions are translated. The pattern halves must stay identical
    /// across the variants and the number of | separators must stay odd, or the dialog rejects the
    /// filter.
    /// </summary>
    public static string CadOverlayOpenFilter => P("CAD 圖檔 (*.dxf;*.dwg)|*.dxf;*.dwg|所有支援疊圖 (*.tif;*.tiff;*.dxf;*.dwg;*.shp)|*.tif;*.tiff;*.dxf;*.dwg;*.shp|所有檔案 (*.*)|*.*", "CAD drawings (*.dxf;*.dwg)|*.dxf;*.dwg|All supported overlays (*.tif;*.tiff;*.dxf;*.dwg;*.shp)|*.tif;*.tiff;*.dxf;*.dwg;*.shp|All files (*.*)|*.*", "CAD 図面 (*.dxf;*.dwg)|*.dxf;*.dwg|対応するすべてのオーバーレイ (*.tif;*.tiff;*.dxf;*.dwg;*.shp)|*.tif;*.tiff;*.dxf;*.dwg;*.shp|すべてのファイル (*.*)|*.*");
    /// <summary>
    /// version and release are inserted in the same order in every variant.
    /// </summary>
    public static string DwgGuideOpened(string version, string release) => P($"偵測到 {version}（{release}）原生二進位圖檔，已開啟免費離線轉檔引導精靈。", $"Detected a native binary drawing {version} ({release}); opened the free offline conversion guide.", $"ネイティブのバイナリ図面 {version}（{release}）を検出しました。無料のオフライン変換ガイドを開きました。");
    public static string RefDataReadFailed(string error) => P("無法讀取參考資料：" + error, "Cannot read the reference data: " + error, "参照データを読み込めません：" + error);
    public static string WriteFailed(string error) => P("無法寫入：" + error, "Cannot write: " + error, "書き込めません：" + error);
    public static string UndoStep => P("查鄰近參考資料", "Nearby reference data", "近傍参照データ");
    /// <summary>
    /// Joins summary with a full-width "；" in zh and ja and with "; " in English, then adds the
    /// save, recalculate and undo reminder. An empty list leaves just the prefix followed by the
    /// reminder, and a null list makes string.Join throw ArgumentNullException. Example: ["A", "B"]
    /// gives the English "Written: A; B (not saved yet; …)".
    /// </summary>
    public static string Applied(IReadOnlyList<string> summary) => P("已寫入：" + string.Join("；", summary) + "（尚未存檔；Ctrl+S 儲存、F5 重算、Ctrl+Z 復原）", "Written: " + string.Join("; ", summary) + " (not saved yet; Ctrl+S to save, F5 to recalculate, Ctrl+Z to undo)", "書き込みました：" + string.Join("；", summary) + "（未保存。Ctrl+S で保存、F5 で再計算、Ctrl+Z で元に戻す）");
}
