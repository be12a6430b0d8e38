/*
 * Supplies the user-facing strings for the project coordinate system dialog, each built by passing
 * Chinese, English and Japanese variants, in that order, to UiI18n.Pick. Most members are fixed
 * labels, prompts and error messages, some with caller values such as an error text, unit or label
 * spliced in unchanged. CrsLabel and SuggestReason translate Chinese text produced elsewhere. They
 * return it untouched when UiI18n.IsZh is true. Otherwise they compare it with the private
 * constants by exact equality or match it against the anchored regular expressions, then rebuild
 * the sentence around the captured numbers. A label or reason whose Chinese wording differs by
 * even one character matches nothing and is returned untranslated.
 */
using System.Text.RegularExpressions;

namespace HydroStudio;

/// <summary>
/// 「專案座標系…」對話框用字串（中、英、日三語）；介面生成之固定標籤與推薦理由之固定中文句型於非中文介面時譯出。
/// </summary>
internal static class CrsPickerText
{
    /// <summary>WGS 84 / UTM 自動選帶之固定標籤。</summary>
    private const string UtmAutoLabel = "WGS 84 / UTM (自動選帶)";

    /// <summary>JGD2011／日本平面直角座標系（依工址自動選系）之固定標籤。</summary>
    private const string JpAutoLabel = "JGD2011 / Japan Plane Rectangular CS（依工址自動選系）";

    /// <summary>日本依工址自動選系之固定推薦理由；非中文介面時譯出。</summary>
    private const string ReasonJpAuto = "依專案工址自動選系（日本專案未指定座標系時之預設）";

    /// <summary>推薦理由之固定中文句；非中文介面時整句譯出。</summary>
    private const string ReasonTw121 = "位於臺灣本島範圍（中央經線 121°E）";
    /// <summary>
    /// Like ReasonTw121, these are compile-time constants, which lets SuggestReason use them
    /// directly as switch case labels. A reason is translated only when its whole text is identical
    /// to one of them.
    /// </summary>
    private const string ReasonTw119 = "位於澎湖、金門、馬祖範圍（中央經線 119°E）";
    private const string ReasonAu = "位於澳洲範圍（GDA2020 MGA 六度分帶）";
    private const string ReasonLocal = "以該點為原點之當地橫麥卡托（局部工程座標；原點座標可另訂）";

    /// <summary>
    /// Each pattern is anchored with ^ and $, so it matches only a whole reason or label, never a
    /// fragment. The parenthesised groups capture the numeric parts, which are copied verbatim into
    /// every language.
    /// </summary>
    private static readonly Regex ReasonJpNotice = new(@"^依告示適用區域屬第 (\d+) 系（國土數值情報行政區域）$");
    /// <summary>
    /// The zone group accepts digits joined by the ideographic comma, so a list such as 9、10 is
    /// captured as one string.
    /// </summary>
    private static readonly Regex ReasonJpBoundary = new(@"^位於系界附近（鄰近第 ([\d、]+) 系；系別依都道府縣劃分，請確認）$");
    /// <summary>
    /// Both coordinates allow an optional minus sign and any run of digits and dots, so an origin
    /// such as 121.5° and -33.87° is captured exactly as written.
    /// </summary>
    private static readonly Regex LocalTmLabel = new(@"^Local Transverse Mercator（原點 (-?[\d.]+)°, (-?[\d.]+)°）$");
    private static readonly Regex ReasonJp = new(@"^距第 (\d+) 系原點 (\d+) km（系別依都道府縣劃分，請確認）$");
    /// <summary>
    /// The unit group takes any non-empty text up to the closing bracket. The unit name is not
    /// translated.
    /// </summary>
    private static readonly Regex ReasonUs = new(@"^位於分區適用範圍內（座標單位 (.+)）$");
    private static readonly Regex ReasonUtm = new(@"^全球通用橫麥卡托六度分帶（中央經線 (-?[\d.]+)°）$");
    /// <summary>
    /// The factor group holds only digits and dots, such as 1.15, and is carried over as text
    /// rather than reformatted.
    /// </summary>
    private static readonly Regex ReasonWeb = new(@"^圖磚底圖原生座標；此緯度之距離放大約 ([\d.]+) 倍，不宜用於量測$");

    /// <summary>UTM_AUTO 未鎖定分帶時之錯誤訊息。</summary>
    public static string UtmAutoNotAllowed =>
        UiI18n.Pick(
            "UTM_AUTO 須由匯入之經緯度資料鎖定分帶；請指定具體分帶（如 EPSG:32651）",
            "UTM_AUTO needs its zone fixed by imported longitude/latitude data; specify a particular zone (e.g., EPSG:32651)",
            "UTM_AUTO は取り込んだ経緯度データで帯を確定する必要があります。具体的な帯を指定してください（例：EPSG:32651）");

    /// <summary>JPRCS_AUTO 須依專案工址判系時之錯誤訊息。</summary>
    public static string JpAutoNeedsProject =>
        UiI18n.Pick(
            "JPRCS_AUTO 須依專案工址（地形資料之座標系或經緯度、專案地點）判定平面直角座標系之系",
            "JPRCS_AUTO must be resolved from the project site (the CRS or longitude/latitude of the terrain data, or the project location) to a particular plane rectangular zone",
            "JPRCS_AUTO は、プロジェクトの敷地（地形データの座標系または経緯度、プロジェクト所在地）から平面直角座標系の系を判定する必要があります");

    /// <summary>選定依工址自動選系時之說明。</summary>
    public static string JpAutoPickedNote =>
        UiI18n.Pick(
            "依工址自動選系：計算時依地形資料自帶之座標系或經緯度範圍、其次依專案地點之都道府縣與市町村判定平面直角座標系；皆無法判定者暫用第 IX 系並警示。",
            "Auto-select from the site: the plane rectangular zone is determined at calculation time from the terrain data's own CRS or longitude/latitude extent, then from the prefecture and municipality in the project location; if neither is conclusive, zone IX is used for now with a warning.",
            "敷地から自動選定：計算時に地形データの座標系または経緯度範囲、次にプロジェクト所在地の都道府県・市町村から平面直角座標系を判定します。いずれでも判定できない場合は暫定で第 IX 系を使用し、警告します。");

    /// <summary>
    /// CodeInvalid and InfoFailed are dialog error texts. InfoFailed appends the caller's error
    /// text untranslated after a full-width colon in Chinese and Japanese and after ": " in
    /// English.
    /// </summary>
    public static string CodeInvalid => UiI18n.Pick("座標系代碼無效", "Invalid CRS code", "座標参照系コードが無効です");
    public static string InfoFailed(string error) =>
        UiI18n.Pick("無法取得座標系資訊：" + error, "Could not get the CRS information: " + error, "座標参照系の情報を取得できません：" + error);

    /// <summary>
    /// Window title and the three action buttons. The reset button names the same TWD97 121° zone
    /// that ReasonTw121 describes.
    /// </summary>
    public static string WindowTitle => UiI18n.Pick("專案座標系", "Project coordinate reference system", "プロジェクトの座標参照系");
    public static string ApplyButton => UiI18n.Pick("套用此座標系", "Apply this CRS", "この座標参照系を適用");
    public static string ResetButton => UiI18n.Pick("恢復臺灣預設（TWD97 121°）", "Reset to Taiwan default (TWD97 121°)", "台湾の既定に戻す（TWD97 121°）");
    public static string Cancel => UiI18n.Pick("取消", "Cancel", "キャンセル");
    /// <summary>
    /// Each language variant is joined with + from two sentences into a single argument, so Pick
    /// still receives exactly three strings.
    /// </summary>
    public static string Disclaimer => UiI18n.Pick(
        "變更座標系只改變座標之解讀與底圖對位，不會換算專案內既有座標；專案內部座標一律為公尺。本程式不作基準轉換（如 NAD83 與 WGS 84 相差約 1～2 m），不可作為控制測量成果。",
        "Changing the CRS only changes how coordinates are interpreted and how the basemap is aligned; existing coordinates in the project are not converted, and internal project coordinates are always in metres. " +
        "This program does not perform datum transformations (e.g., NAD83 and WGS 84 differ by about 1–2 m) and must not be used for control survey results.",
        "座標参照系を変更しても、座標の解釈と背景地図の位置合わせが変わるだけで、プロジェクト内の既存座標は換算されません。プロジェクトの内部座標は常にメートルです。" +
        "本プログラムは測地系変換を行わないため（例：NAD83 と WGS 84 は約 1～2 m 異なります）、基準点測量の成果として使用することはできません。");

    /// <summary>
    /// Heading of the first dialog section. The catalog section at SectionCatalog is numbered 2 in
    /// every language.
    /// </summary>
    public static string SectionSuggest => UiI18n.Pick("一、依基地位置推薦", "1. Recommend by site location", "1. 敷地位置から推奨");
    public static string LonLabel => UiI18n.Pick("經度（東經為正）", "Longitude (east positive)", "経度（東経が正）");
    public static string LatLabel => UiI18n.Pick("緯度（北緯為正）", "Latitude (north positive)", "緯度（北緯が正）");
    public static string SuggestButton => UiI18n.Pick("推薦座標系", "Recommend CRS", "座標参照系を推奨");
    /// <summary>
    /// The easting and northing fields give the drawing coordinates at which the longitude/latitude
    /// reference point entered above is placed when the local Transverse Mercator is used.
    /// </summary>
    public static string LocalEastingLabel => UiI18n.Pick("局部工程座標：上列參考點於圖面之座標  東距 (m)", "Local engineering coordinates: drawing coordinates of the reference point above  Easting (m)", "ローカル工事座標：上記の参照点の図面座標  東距 (m)");
    public static string LocalNorthingLabel => UiI18n.Pick("北距 (m)", "Northing (m)", "北距 (m)");
    public static string UseLocalTmButton => UiI18n.Pick("使用當地橫麥卡托", "Use local Transverse Mercator", "ローカル横メルカトルを使用");
    /// <summary>
    /// Tooltip for UseLocalTmButton. It describes the projection whose labels CrsLabel translates
    /// through the LocalTmLabel pattern.
    /// </summary>
    public static string UseLocalTmTip => UiI18n.Pick(
        "以參考點經度為中央經線、緯度為原點、尺度係數 1 之橫麥卡托；參考點落在所填之圖面座標",
        "Transverse Mercator with the reference point's longitude as the central meridian, its latitude as the origin and a scale factor of 1; the reference point falls on the drawing coordinates entered",
        "参照点の経度を中央子午線、緯度を原点、縮尺係数 1 とする横メルカトルです。参照点は入力した図面座標に位置します");
    public static string SectionCatalog => UiI18n.Pick("二、自目錄選擇", "2. Choose from the catalog", "2. カタログから選択");
    /// <summary>
    /// Hint for the catalog search box. The examples mix names and bare numeric codes, so both
    /// kinds of entry are shown.
    /// </summary>
    public static string SearchTip => UiI18n.Pick("輸入名稱或 EPSG 代碼（如 California、UTM zone 51、6677、2227）", "Enter a name or EPSG code (e.g., California, UTM zone 51, 6677, 2227)", "名称または EPSG コードを入力（例：California、UTM zone 51、6677、2227）");

    /// <summary>分組鍵→分組標題；其他鍵顯示「全部」。</summary>
    public static string GroupName(string key) =>
        key switch
        {
            "tw" => UiI18n.Pick("臺灣 TWD97", "Taiwan TWD97", "台湾 TWD97"),
            "utm" => UiI18n.Pick("UTM 分帶", "UTM zones", "UTM 帯"),
            "jp" => UiI18n.Pick("日本平面直角", "Japan plane rectangular", "日本の平面直角座標系"),
            "us_spcs" => UiI18n.Pick("美國州平面", "US State Plane", "米国州平面座標系"),
            "au" => UiI18n.Pick("澳洲 MGA2020", "Australia MGA2020", "オーストラリア MGA2020"),
            "web" => UiI18n.Pick("網頁麥卡托", "Web Mercator", "ウェブメルカトル"),
            _ => UiI18n.Pick("全部", "All", "すべて"),
        };

    /// <summary>
    /// The caller's error text is appended untranslated, as in InfoFailed and SuggestFailed.
    /// </summary>
    public static string CatalogLoadFailed(string error) =>
        UiI18n.Pick("無法載入座標系目錄：" + error, "Could not load the CRS catalog: " + error, "座標参照系カタログを読み込めません：" + error);

    /// <summary>
    /// Shown for unusable longitude/latitude input. The stated ranges are −180 to 180 and −90 to 90
    /// decimal degrees.
    /// </summary>
    public static string LonLatInvalid => UiI18n.Pick(
        "請輸入經度（−180～180）與緯度（−90～90），十進位度。",
        "Enter a longitude (−180 to 180) and latitude (−90 to 90) in decimal degrees.",
        "経度（−180～180）と緯度（−90～90）を10進度で入力してください。");
    public static string SuggestFailed(string error) =>
        UiI18n.Pick("推薦失敗：" + error, "Recommendation failed: " + error, "推奨に失敗しました：" + error);
    /// <summary>
    /// Shown when the reference point's drawing easting or northing is not a number in metres.
    /// </summary>
    public static string LocalOffsetInvalid => UiI18n.Pick(
        "參考點之圖面東距、北距須為數值（公尺）。",
        "The easting and northing of the reference point on the drawing must be numbers (metres).",
        "参照点の図面上の東距・北距は数値（メートル）で入力してください。");
    /// <summary>
    /// Appends a bracketed unit note to the label. Chinese and Japanese use a full-width space and
    /// brackets, English two spaces and ASCII brackets.
    /// </summary>
    public static string EntryUnitNote(string label, string unit) =>
        UiI18n.Pick(label + "　［原登錄單位 " + unit + "；內部座標公尺］", label + "  [registered unit " + unit + "; internal coordinates in metres]", label + "　［登録単位 " + unit + "、内部座標はメートル］");

    /// <summary>
    /// Unit text for metre-based systems. UnitRegistered covers systems registered in another unit.
    /// </summary>
    public static string UnitMetres => UiI18n.Pick("座標單位公尺", "coordinate unit: metres", "座標単位：メートル");
    /// <summary>
    /// Both arguments are inserted verbatim, so unitM must already be formatted by the caller. For
    /// example, unit "ft" with unitM "0.3048" gives "registered unit ft (1 ft = 0.3048 m); internal
    /// coordinates remain in metres…".
    /// </summary>
    public static string UnitRegistered(string unit, string unitM) =>
        UiI18n.Pick(
            $"原登錄單位 {unit}（1 {unit} = {unitM} m）；內部座標仍為公尺，匯入同區英尺版圖檔時自動換算",
            $"registered unit {unit} (1 {unit} = {unitM} m); internal coordinates remain in metres, and drawings of the same zone in feet are converted automatically on import",
            $"登録単位 {unit}（1 {unit} = {unitM} m）。内部座標はメートルのままで、同じ帯のフィート版図面は取込み時に自動換算します");

    /// <summary>
    /// The changed flag only switches the prefix between Selected and Current. The label goes on
    /// the first line, and code, datum and unit go on the second after the \n.
    /// </summary>
    public static string PickedInfo(bool changed, string label, string code, string datum, string unit) =>
        changed
            ? UiI18n.Pick($"選定：{label}\n代碼 {code}　基準 {datum}　{unit}", $"Selected: {label}\nCode {code}  Datum {datum}  {unit}", $"選択：{label}\nコード {code}　測地系 {datum}　{unit}")
            : UiI18n.Pick($"目前：{label}\n代碼 {code}　基準 {datum}　{unit}", $"Current: {label}\nCode {code}  Datum {datum}  {unit}", $"現在：{label}\nコード {code}　測地系 {datum}　{unit}");

    /// <summary>左清單之座標系標籤本地化（非中文介面時，介面生成之固定標籤與局部橫麥卡托標籤譯出；
    /// 其他標籤原樣；中文介面不變）。</summary>
    public static string CrsLabel(string label)
    {
        // In a Chinese interface every label is shown as stored, including the fixed Chinese
        // labels.
        if (UiI18n.IsZh) return label;
        // Exact comparison with the fixed label. The original constant is passed as the Chinese
        // variant, so Pick still receives three texts.
        if (label == UtmAutoLabel)
            return UiI18n.Pick(UtmAutoLabel, "WGS 84 / UTM (auto zone)", "WGS 84 / UTM（帯を自動選択）");
        if (label == JpAutoLabel)
            return UiI18n.Pick(JpAutoLabel, "JGD2011 / Japan Plane Rectangular CS (auto-selected from the site)", "JGD2011 / 平面直角座標系（敷地から自動選定）");
        // Only a whole label in the local Transverse Mercator form matches. Its two captured
        // origin values are reused in all three variants.
        var mLocal = LocalTmLabel.Match(label);
        // The Chinese variant rebuilds the input label exactly from the captured values, while
        // English and Japanese translate only the surrounding words.
        if (mLocal.Success)
            return UiI18n.Pick(
                $"Local Transverse Mercator（原點 {mLocal.Groups[1].Value}°, {mLocal.Groups[2].Value}°）",
                $"Local Transverse Mercator (origin {mLocal.Groups[1].Value}°, {mLocal.Groups[2].Value}°)",
                $"ローカル横メルカトル（原点 {mLocal.Groups[1].Value}°, {mLocal.Groups[2].Value}°）");
        // Any other label, such as a catalog entry name, is returned unchanged.
        return label;
    }

    /// <summary>推薦理由之本地化（固定句與句型對應；系號、距離等數值段保留原樣）。</summary>
    public static string SuggestReason(string reason)
    {
        // An empty reason is returned as is. The Length check requires a non-null reason whenever
        // the interface is not Chinese.
        if (UiI18n.IsZh || reason.Length == 0) return reason;
        // A single Match variable is reused for each pattern in turn.
        Match m;
        // Fixed sentences are checked first by whole-string equality. A reason matching a case
        // returns there, and any other reason continues to the patterns below.
        switch (reason)
        {
            // In each case, the constant itself is passed as the Chinese variant beside its
            // English and Japanese translations.
            case ReasonTw121:
                return UiI18n.Pick(ReasonTw121, "Within Taiwan's main island (central meridian 121°E)", "台湾本島の範囲内（中央子午線 121°E）");
            case ReasonTw119:
                return UiI18n.Pick(ReasonTw119, "Within Penghu, Kinmen and Matsu (central meridian 119°E)", "澎湖・金門・馬祖の範囲内（中央子午線 119°E）");
            case ReasonAu:
                return UiI18n.Pick(ReasonAu, "Within Australia (GDA2020 MGA 6° zones)", "オーストラリアの範囲内（GDA2020 MGA 6 度帯）");
            case ReasonJpAuto:
                return UiI18n.Pick(ReasonJpAuto, "Auto-select from the project site (default for Japanese projects without a specified CRS)", "プロジェクトの敷地から自動選定（座標系を指定していない日本のプロジェクトの既定）");
            case ReasonLocal:
                return UiI18n.Pick(ReasonLocal, "Local Transverse Mercator with this point as the origin (local engineering coordinates; the origin coordinates can be set separately)", "この点を原点とするローカル横メルカトル（ローカル工事座標。原点座標は別途指定できます）");
        }
        // Trace: "距第 9 系原點 12 km（系別依都道府縣劃分，請確認）" captures 9 and 12, giving "12 km from the origin
        // of zone 9 (zones are assigned by prefecture; please confirm)". The English sentence puts
        // the distance before the zone number.
        m = ReasonJp.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                $"距第 {m.Groups[1].Value} 系原點 {m.Groups[2].Value} km（系別依都道府縣劃分，請確認）",
                m.Groups[2].Value + " km from the origin of zone " + m.Groups[1].Value + " (zones are assigned by prefecture; please confirm)",
                $"第 {m.Groups[1].Value} 系の原点から {m.Groups[2].Value} km（系は都道府県ごとに定められています。確認してください）");
        // Every pattern begins with distinct fixed text, so at most one can match a given reason,
        // and the order of these checks does not change the result.
        m = ReasonJpNotice.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                "依告示適用區域屬第 " + m.Groups[1].Value + " 系（國土數值情報行政區域）",
                "In the area of zone " + m.Groups[1].Value + " under the MLIT notice (National Land Numerical Information administrative areas)",
                "告示の適用区域により第 " + m.Groups[1].Value + " 系（国土数値情報 行政区域）");
        // Trace: zones "9、10" become "near zones 9, 10" in English, because the ideographic comma
        // is replaced there. The Japanese variant keeps "9、10".
        m = ReasonJpBoundary.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                "位於系界附近（鄰近第 " + m.Groups[1].Value + " 系；系別依都道府縣劃分，請確認）",
                "Near a zone boundary (near zones " + m.Groups[1].Value.Replace("、", ", ") + "; zones are assigned by prefecture, please confirm)",
                "系の境界付近（第 " + m.Groups[1].Value + " 系に近接。系は都道府県ごとに定められています。確認してください）");
        // The captured unit text, whatever it says, is inserted into all three variants without
        // translation.
        m = ReasonUs.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                "位於分區適用範圍內（座標單位 " + m.Groups[1].Value + "）",
                "Within the zone's area of use (coordinate unit " + m.Groups[1].Value + ")",
                "ゾーンの適用範囲内（座標単位 " + m.Groups[1].Value + "）");
        // The central meridian keeps its sign and decimals as captured, for example -123 or 117.
        m = ReasonUtm.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                "全球通用橫麥卡托六度分帶（中央經線 " + m.Groups[1].Value + "°）",
                "Universal Transverse Mercator 6° zone (central meridian " + m.Groups[1].Value + "°)",
                "ユニバーサル横メルカトル 6 度帯（中央子午線 " + m.Groups[1].Value + "°）");
        // The magnification factor is copied as written. For example, 1.15 appears as "enlarged
        // about 1.15×" in English.
        m = ReasonWeb.Match(reason);
        if (m.Success)
            return UiI18n.Pick(
                "圖磚底圖原生座標；此緯度之距離放大約 " + m.Groups[1].Value + " 倍，不宜用於量測",
                "Native coordinates of tile basemaps; distances at this latitude are enlarged about " + m.Groups[1].Value + "×, so it is unsuitable for measurement",
                "タイル背景地図の固有座標です。この緯度では距離が約 " + m.Groups[1].Value + " 倍に拡大されるため、計測には適しません");
        // A non-empty reason that matches no fixed sentence or pattern is shown in its original
        // Chinese.
        return reason;
    }
}
