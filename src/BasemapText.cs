/*
 * Supplies the user-facing text for basemap layers, tile-source settings, overlay import of
 * GeoTIFF, DXF, Shapefile and DWG files, and the drawing cleanup report. Fixed Chinese names are
 * held as constants, and every other text member passes a Chinese, English and Japanese variant
 * through P to UiI18n.Pick and returns whatever it picks. The members are getters and methods
 * rather than stored fields, so the pick runs again on every read and no text is cached. Callers
 * supply the counts, names and command lines, which are spliced into all three variants before the
 * pick.
 */
namespace HydroStudio;

internal static class BasemapText
{
    /// <summary>
    /// These names are compile-time constants with no language variants, so they read the same
    /// whichever language is picked.
    /// </summary>
    internal const string NameNlsc = "內政部國土測繪中心";
    internal const string NameEmap = "通用版電子地圖";
    internal const string NamePhoto = "正射影像圖";
    internal const string NameDmaps = "地籍圖";
    internal const string NameLandsect = "段籍圖";
    /// <summary>
    /// Shortened forms of the names above, also unlocalised.
    /// </summary>
    internal const string NameNlscShort = "國土測繪中心";
    internal const string NamePhotoShort = "正射影像";

    /// <summary>
    /// This is the single funnel for localisation, with arguments in the order Chinese, English,
    /// Japanese. All three arguments are built before the call, so any interpolation or
    /// concatenation runs for every variant even though only one result is used.
    /// </summary>
    static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);
    /// <summary>
    /// Chinese and Japanese use a full-width semicolon, which carries its own spacing, while
    /// English needs an explicit trailing space.
    /// </summary>
    public static string Sep => P("；", "; ", "；");
    /// <summary>
    /// The English titles keep the Chinese layer name in parentheses, next to the translated title.
    /// </summary>
    public static string LayerEmapTitle => P("通用版電子地圖（TWD97 TM2）", "Taiwan e-Map (通用版電子地圖), TWD97 TM2", "通用版電子地図（TWD97 TM2）");
    public static string LayerPhotoTitle => P("正射影像圖（TWD97 TM2）", "Orthophoto (正射影像圖), TWD97 TM2", "オルソ画像（TWD97 TM2）");
    public static string LayerDmapsTitle => P("地籍圖（宗地界址與地號套繪）", "Cadastral map (地籍圖): parcel boundaries and lot numbers", "地籍図（筆界と地番の重ね合わせ）");
    public static string LayerLandsectTitle => P("段籍圖（地段外圍界線與段名）", "Section map (段籍圖): section boundaries and names", "段籍図（地段の外周界線と段名）");
    public static string NlscAttribution => P("圖資來源：內政部國土測繪中心", "Map data: National Land Surveying and Mapping Center, MOI (內政部國土測繪中心)", "地図出典：『內政部國土測繪中心』");
    /// <summary>
    /// This extends the plain attribution with a reference-only disclaimer for cadastral and
    /// section maps.
    /// </summary>
    public static string NlscCadastralAttribution => P("圖資來源：內政部國土測繪中心（地籍圖／段籍圖僅供參考，界址以地政機關鑑界為準）", "Map data: National Land Surveying and Mapping Center, MOI (內政部國土測繪中心); cadastral and section maps are for reference only, boundaries are as determined by a land office boundary survey", "地図出典：『內政部國土測繪中心』（地籍図・段籍図は参考用であり、境界は地政機関の境界確定測量によります）");
    public static string TileUrlScheme => P("圖磚網址須以 https:// 或 http:// 開頭", "The tile URL must start with https:// or http://", "タイル URL は https:// または http:// で始めてください");
    /// <summary>
    /// The placeholder is inserted verbatim into each variant, so whatever token the caller passes
    /// appears unchanged in every language.
    /// </summary>
    public static string TileUrlMissing(string placeholder) => P("圖磚網址須含 " + placeholder, "The tile URL must contain " + placeholder, "タイル URL に " + placeholder + " を含めてください");
    public static string TileAttributionRequired => P("請填寫出處（地圖上須標示圖資來源）", "Enter the attribution (the map data source must be shown on the map)", "出典を入力してください（地図上に地図データの出典を表示する必要があります）");
    /// <summary>
    /// The 0 to 22 range exists only as text here and is not enforced by this class.
    /// </summary>
    public static string TileMaxZoomRange => P("最大縮放層級須介於 0～22", "The maximum zoom level must be between 0 and 22", "最大ズームレベルは 0～22 の範囲で指定してください");

    /// <summary>
    /// The English variant starts with a space because the suffix is appended directly after a
    /// name, while the full-width brackets in Chinese and Japanese need none.
    /// </summary>
    public static string OdaConvertedSuffix => P("（ODA 自動轉 DXF）", " (converted to DXF by ODA)", "（ODA で DXF に自動変換）");
    public static string OverlayUnsupported => P("僅支援 GeoTIFF（.tif）、DXF（.dxf）、Shapefile（.shp），或透過 ODA File Converter 離線轉換之 DWG（.dwg）", "Only GeoTIFF (.tif), DXF (.dxf), Shapefile (.shp), or DWG (.dwg) converted offline with ODA File Converter are supported", "対応形式は GeoTIFF（.tif）、DXF（.dxf）、Shapefile（.shp）、および ODA File Converter でオフライン変換する DWG（.dwg）のみです");
    public static string AttrTrue => P("是", "Yes", "はい");
    public static string AttrFalse => P("否", "No", "いいえ");
    public static string ShpNoFeatures => P("Shapefile 無可顯示之圖徵", "The shapefile has no features to display", "Shapefile に表示できる地物がありません");
    public static string ShpEncoding(string encoding) => P("屬性編碼 " + encoding, "attribute encoding " + encoding, "属性の文字コード " + encoding);
    /// <summary>
    /// The 400,000 limit is fixed in the text and does not come from a parameter.
    /// </summary>
    public static string ShpTruncated => P("Shapefile 頂點過多，只顯示前 400,000 個", "The shapefile has too many vertices; only the first 400,000 are shown", "Shapefile の頂点が多すぎるため、先頭の 400,000 個のみ表示します");
    /// <summary>
    /// Builds a Shapefile summary from three pieces, each picked separately. For example, records
    /// 12, fields 5, notes "x" and labelField "NAME" give "12 features, 5 fields (x); label field
    /// "NAME"" in English.
    /// </summary>
    public static string ShpNote(int records, int fields, string notes, string labelField)
    {
        // A null notes value adds nothing. Otherwise the notes are wrapped in brackets that match
        // the language.
        string ns = notes == null ? "" : P("（" + notes + "）", " (" + notes + ")", "（" + notes + "）");
        // A null labelField drops the label clause. Otherwise the clause opens with the language's
        // own separator, so it can follow the notes directly.
        string ls = labelField == null ? "" : P("；標註欄位「" + labelField + "」", "; label field \"" + labelField + "\"", "；ラベル項目「" + labelField + "」");
        return P($"{records} 個圖徵、欄位 {fields} 個{ns}{ls}", $"{records} features, {fields} fields{ns}{ls}", $"地物 {records} 個、属性 {fields} 項目{ns}{ls}");
    }

    public static string TiffNoMetadata => P("GeoTIFF 無中繼資料", "The GeoTIFF has no metadata", "GeoTIFF にメタデータがありません");
    public static string TiffNoPixelScale => P("缺 ModelPixelScaleTag（非 GeoTIFF）", "ModelPixelScaleTag is missing (not a GeoTIFF)", "ModelPixelScaleTag がありません（GeoTIFF ではありません）");
    public static string TiffNoTiepoint => P("缺 ModelTiepointTag（非 GeoTIFF）", "ModelTiepointTag is missing (not a GeoTIFF)", "ModelTiepointTag がありません（GeoTIFF ではありません）");
    /// <summary>
    /// The "0.##" format keeps at most two decimals and drops trailing zeros, using the current
    /// culture's decimal separator. For example, lo 3.14159 and hi 250 render as "3.14" and "250".
    /// </summary>
    public static string TiffGrayscale(double lo, double hi) => P($"單波段影像以灰階顯示（{lo:0.##}～{hi:0.##}）", $"Single-band image shown in grayscale ({lo:0.##}–{hi:0.##})", $"単バンド画像をグレースケールで表示（{lo:0.##}～{hi:0.##}）");
    public static string EpsgNotSpecified => P("未載", "not specified", "未記載");
    /// <summary>
    /// Both name and epsg are inserted as given after "EPSG:". The 3826 in the text is literal.
    /// </summary>
    public static string TiffCrsMismatch(string name, string epsg) => P(name + " 之座標系統為 EPSG:" + epsg + "，非 TWD97 TM2（3826），位置可能不符", $"The coordinate reference system of {name} is EPSG:{epsg}, not TWD97 TM2 (3826); the position may not match", name + " の座標参照系は EPSG:" + epsg + " で TWD97 TM2（3826）ではないため、位置が合わない可能性があります");
    public static string TiffNoCrs(string name) => P(name + " 未載座標系統（GeoKey），以 TWD97 TM2 顯示", name + " has no coordinate reference system (GeoKey); shown as TWD97 TM2", name + " に座標参照系（GeoKey）がないため、TWD97 TM2 として表示します");
    public static string TiffOutsideTaiwan => P("範圍不在臺灣本島 TM2 座標內", "The extent is outside the TM2 coordinates of Taiwan's main island", "範囲が台湾本島の TM2 座標外です");

    /// <summary>
    /// As with the Shapefile message, the 200,000 count is fixed in the text.
    /// </summary>
    public static string DxfTruncated => P("DXF 線段過多，只顯示前 200,000 個圖元", "The DXF has too many segments; only the first 200,000 entities are shown", "DXF の線分が多すぎるため、先頭の 200,000 要素のみ表示します");
    public static string DxfNoEntities => P("DXF 無可顯示之圖元（LINE、LWPOLYLINE、POLYLINE、CIRCLE、ARC、TEXT、MTEXT）", "The DXF has no entities to display (LINE, LWPOLYLINE, POLYLINE, CIRCLE, ARC, TEXT, MTEXT)", "DXF に表示できる要素がありません（LINE、LWPOLYLINE、POLYLINE、CIRCLE、ARC、TEXT、MTEXT）");
    public static string DxfNotTm2 => P("座標看似非 TWD97 TM2（公尺），位置可能不符", "The coordinates do not look like TWD97 TM2 (metres); the position may not match", "座標が TWD97 TM2（メートル）ではないようです。位置が合わない可能性があります");

    public static string ReleaseBinaryDxf => P("AutoCAD 二進位 DXF", "AutoCAD binary DXF", "AutoCAD バイナリ DXF");
    public static string ReleaseCompatibleDwg => P("AutoCAD 相容 DWG", "AutoCAD-compatible DWG", "AutoCAD 互換 DWG");
    public static string ReleaseCadDrawing => P("CAD 圖檔", "CAD drawing", "CAD 図面");

    /// <summary>
    /// The command line is appended after a newline, so it stands on its own line below the
    /// guidance.
    /// </summary>
    public static string BinaryDxfGuide(string cli) => P("偵測到「二進位格式 DXF（AutoCAD Binary DXF）」。請於 CAD 另存為「ASCII 純文字 DXF」，或安裝免費離線工具 ODA File Converter 執行：\n" + cli, "A binary DXF (AutoCAD Binary DXF) was detected. Save it as an ASCII (plain-text) DXF in your CAD program, or install the free offline tool ODA File Converter and run:\n" + cli, "バイナリ形式の DXF（AutoCAD Binary DXF）を検出しました。CAD で「ASCII テキスト形式 DXF」として保存し直すか、無償のオフラインツール ODA File Converter をインストールして次を実行してください：\n" + cli);

    public static string DwgOdaFound(string code, string release, string exe) => P($"偵測到原生二進位 DWG（{code}：{release}），且已找到本機 ODAFileConverter（{exe}），可一鍵離線自動轉為純文字 DXF 並清理匯入。", $"A native binary DWG was detected ({code}: {release}) and a local ODAFileConverter was found ({exe}); it can be converted offline to a plain-text DXF and cleaned up for import in one click.", $"ネイティブのバイナリ DWG（{code}：{release}）を検出し、ローカルの ODAFileConverter（{exe}）が見つかりました。ワンクリックでオフラインのままテキスト形式 DXF に変換し、整理して取り込めます。");

    /// <summary>
    /// The doubled backslashes are escapes that print as single backslashes. The command line is
    /// indented three spaces so it sits under step 2.
    /// </summary>
    public static string DwgGuide(string code, string release, string cli) => P($"偵測到原生二進位 AutoCAD 圖檔（檔頭版本 {code}：{release}）。\n【離線免費轉檔指引】\n1. 可下載安裝免費離線工具「ODA File Converter」（Open Design Alliance 官方工具，安裝於 C:\\Program Files\\ODA 後本軟體即會自動偵測並一鍵背景轉檔）；\n2. 或手動執行命令列轉為純文字 DXF：\n   {cli}\n3. 或於 AutoCAD／BricsCAD／DraftSight 選擇「另存新檔 → AutoCAD 2018 ASCII DXF (*.dxf)」。", $"A native binary AutoCAD drawing was detected (header version {code}: {release}).\n[Free offline conversion guide]\n1. Download and install the free offline tool \"ODA File Converter\" (an official Open Design Alliance tool; once it is installed under C:\\Program Files\\ODA, this program detects it automatically and converts in the background with one click);\n2. Or convert it to a plain-text DXF from the command line:\n   {cli}\n3. Or, in AutoCAD / BricsCAD / DraftSight, choose \"Save As → AutoCAD 2018 ASCII DXF (*.dxf)\".", $"ネイティブのバイナリ AutoCAD 図面を検出しました（ヘッダーバージョン {code}：{release}）。\n【オフライン無償変換ガイド】\n1. 無償のオフラインツール「ODA File Converter」（Open Design Alliance 公式ツール）をインストールしてください。C:\\Program Files\\ODA にインストールすると、本プログラムが自動検出してワンクリックでバックグラウンド変換します。\n2. または、コマンドラインでテキスト形式 DXF に変換します：\n   {cli}\n3. または、AutoCAD／BricsCAD／DraftSight で「名前を付けて保存 → AutoCAD 2018 ASCII DXF (*.dxf)」を選択します。");

    public static string DwgSelected(string cli) => P("選取了 .dwg 圖檔。請安裝免費離線工具 ODA File Converter 供本軟體自動轉換，或於 CAD 另存為純文字 .dxf。\n命令列範例：" + cli, "A .dwg drawing was selected. Install the free offline tool ODA File Converter so this program can convert it automatically, or save it as a plain-text .dxf in your CAD program.\nCommand-line example: " + cli, ".dwg 図面が選択されました。本プログラムで自動変換するには無償のオフラインツール ODA File Converter をインストールするか、CAD でテキスト形式の .dxf として保存してください。\nコマンドライン例：" + cli);
    /// <summary>
    /// A null exitCode formats as empty text, giving "ExitCode=)".
    /// </summary>
    public static string OdaFailed(int? exitCode, string cmd) => P($"呼叫 ODAFileConverter 轉檔未完成（ExitCode={exitCode}）。您亦可手動另存為純文字 DXF。\n命令：{cmd}", $"ODAFileConverter did not complete the conversion (ExitCode={exitCode}). You can also save it manually as a plain-text DXF.\nCommand: {cmd}", $"ODAFileConverter による変換が完了しませんでした（ExitCode={exitCode}）。手動でテキスト形式 DXF として保存することもできます。\nコマンド：{cmd}");
    public static string OdaConverted(string fileName, string version) => P($"已透過 ODAFileConverter 自動將 {fileName}（{version}）離線轉為純文字 DXF。", fileName + " (" + version + ") was converted offline to a plain-text DXF with ODAFileConverter.", $"ODAFileConverter により {fileName}（{version}）をオフラインでテキスト形式 DXF に変換しました。");
    public static string OdaNoOutput => P("ODAFileConverter 執行完畢但未產生對應 .dxf 檔案，請確認原圖檔未損毀或加密。", "ODAFileConverter finished but produced no matching .dxf file. Check that the original drawing is not damaged or encrypted.", "ODAFileConverter は終了しましたが、対応する .dxf ファイルが生成されませんでした。元の図面が破損または暗号化されていないか確認してください。");
    /// <summary>
    /// Both message and guide are inserted unchanged, so their language is whatever the caller
    /// supplies.
    /// </summary>
    public static string OdaException(string message, string guide) => P("執行 ODAFileConverter 時發生例外：" + message + "\n" + guide, "An exception occurred while running ODAFileConverter: " + message + "\n" + guide, "ODAFileConverter の実行中に例外が発生しました：" + message + "\n" + guide);

    public static string ReportNoValidElev => P("無有效高程測點", "no valid elevation points", "有効な標高点なし");
    public static string ReportHeader(string file) => P("【測量髒圖健檢報告】檔案：" + file, "[Survey drawing health-check report] File: " + file, "【測量図面ヘルスチェック報告】ファイル：" + file);
    /// <summary>
    /// The N0 format adds group separators and no decimals under the current culture. For example,
    /// 1234567 becomes "1,234,567" in an English culture.
    /// </summary>
    public static string ReportRaw(int raw, int fromText, int skipped) => P($"• 原始讀入高程點：{raw:N0} 點（其中由 DXF TEXT/MTEXT 文字實體自動救回：{fromText:N0} 點；排除地號／樁號／比例尺等非高程文字：{skipped:N0} 處）", $"• Elevation points read: {raw:N0} (recovered automatically from DXF TEXT/MTEXT entities: {fromText:N0}; non-elevation text such as lot numbers, chainages and scales excluded: {skipped:N0})", $"• 読込み標高点：{raw:N0} 点（うち DXF の TEXT/MTEXT 文字要素から自動回収：{fromText:N0} 点、地番・測点番号・縮尺など標高以外の文字を除外：{skipped:N0} 箇所）");
    public static string ReportOutliers(int zero, int outliers) => P($"• 異常高程剔除：零高程 (Z=0) {zero:N0} 點、哨兵值／統計離群刺點 {outliers:N0} 點", $"• Abnormal elevations removed: zero elevation (Z=0) {zero:N0}, sentinel values / statistical outlier spikes {outliers:N0}", $"• 異常標高の除去：標高ゼロ (Z=0) {zero:N0} 点、番兵値・統計的な外れ値 {outliers:N0} 点");
    /// <summary>
    /// zRange arrives as a preformatted string, so this method does not control how the elevation
    /// range is shown.
    /// </summary>
    public static string ReportMerge(int merged, int steps, int clean, string zRange) => P($"• 過密贅點合併：消去 {merged:N0} 點（垂直陡坎共點提醒 {steps:N0} 處）→ 清理後有效地形點：{clean:N0} 點（高程範圍：{zRange}）", $"• Over-dense points merged: {merged:N0} removed (coincident points on vertical steps flagged: {steps:N0}) → valid terrain points after cleanup: {clean:N0} (elevation range: {zRange})", $"• 過密点の統合：{merged:N0} 点を除去（鉛直段差の共有点の注意 {steps:N0} 箇所）→ 整理後の有効地形点：{clean:N0} 点（標高範囲：{zRange}）");
    /// <summary>
    /// The four counts are reported in the order gaps stitched, gaps closed, self-intersections
    /// untangled and valid polygons. Callers must pass them in that order, because all four are
    /// plain ints.
    /// </summary>
    public static string ReportRepair(int gaps, int closed, int untangled, int polygons) => P($"• 線段與多邊形修復：斷線鎖點縫合 {gaps:N0} 處、缺口自動閉合 {closed:N0} 處、自相交去扭結 {untangled:N0} 處（有效封閉多邊形 {polygons:N0} 個）", $"• Line and polygon repair: broken lines snapped and stitched {gaps:N0}, gaps closed automatically {closed:N0}, self-intersections untangled {untangled:N0} (valid closed polygons: {polygons:N0})", $"• 線分・多角形の修復：断線のスナップ接合 {gaps:N0} 箇所、開口部の自動閉合 {closed:N0} 箇所、自己交差の解消 {untangled:N0} 箇所（有効な閉多角形 {polygons:N0} 個）");
}
