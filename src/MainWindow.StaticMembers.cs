/*
 * Holds the main window's shared static data and small helpers. It includes JSON options, regexes
 * for TOML placeholder comments and section headers, label tables with zh/en/ja text, color
 * palettes and brushes, routed commands, attached properties for masking, and key-name sets that
 * sort parameter paths by shape. IsPathInStep and IsGroupInStep map a dotted parameter path or a
 * group name onto one of five step keys. The builder helpers append a wired button or menu item to
 * a given host. The two mutable statics are shared by every MainWindow instance.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>方案參數膠囊的 JSON 選項。</summary>
    private static readonly JsonSerializerOptions CapsuleJson = new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // 自訂規範庫的預設種類（共五種）
    private static readonly (string key, string zh, string en, string ja)[] CustomLibKinds = [("unit_price", "工料單價與訪價", "Unit prices and price quotes", "材工単価と見積価格"), ("rain_station", "雨量站與降雨強度公式", "Rain gauges and rainfall intensity formulas", "雨量観測所と降雨強度式"), ("carbon_factor", "建材與機具碳排係數", "Carbon factors for materials and equipment", "建設資材・機械の CO2 排出係数"), ("stratum", "區域地層設計參數", "Regional stratum design parameters", "地域別の地層設計パラメータ"), ("component", "結構與地工構件規格", "Structural and geotechnical component specs", "構造・地盤部材の仕様")];

    public static readonly RoutedCommand HelpCommand = new();

    /// <summary>
    /// Accepts 1 to 31 characters drawn only from ASCII letters, digits, underscore, dollar sign
    /// and hyphen. For example "Road_01" passes, while "Road 01" fails on the space and a
    /// 32-character name fails on length.
    /// </summary>
    internal static readonly Regex LayerNameRule = new("^[A-Za-z0-9_$-]{1,31}$");

    public static readonly RoutedCommand FindInEditorCommand = new();

    private static readonly Regex ExportPlaceholderCommentRegex = new(@"^\s*#\s*@placeholder\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled); // TOML 佔位註解行（# @placeholder: 路徑 = 值（原因））
    /// <summary>
    /// Path and value stop before the first '=' or opening parenthesis, and the reason accepts
    /// full-width or ASCII brackets in either mix. For example "swc.pond.depth = 2.5 (assumed)"
    /// gives path "swc.pond.depth", val "2.5" and reason "assumed"; without brackets the reason
    /// group is empty.
    /// </summary>
    private static readonly Regex ExportPlaceholderStructuredRegex = new(@"^(?<path>[^=（(]+?)\s*=\s*(?<val>[^（(]+?)(?:\s*[（(](?<reason>.+)[）)])?\s*$", RegexOptions.Compiled); // 註解行抽出結構化路徑/值/原因
    /// <summary>
    /// Group 2 is set for an array-of-tables header such as [[rain]], and group 3 is set for a
    /// plain table such as [flood2d]. A trailing # comment after the header is allowed.
    /// </summary>
    private static readonly Regex ExportTomlSectionHeaderRegex = new(@"^\s*(\[\[([^\]]+)\]\]|\[([^\]]+)\])\s*(?:#.*)?$", RegexOptions.Compiled); // TOML section 標頭（[project]／[[rain]]／[flood2d]）
    /// <summary>
    /// Seven colors, so valid indices run from 0 to 6.
    /// </summary>
    private static readonly Color[] FluxPalette = [Color.FromRgb(0xAD,0x14,0x57), Color.FromRgb(0x15,0x65,0xC0), Color.FromRgb(0x2E,0x7D,0x32),
                                                   Color.FromRgb(0xEF,0x6C,0x00), Color.FromRgb(0x6A,0x1B,0x9A), Color.FromRgb(0x00,0x83,0x8F), Color.FromRgb(0x5D,0x40,0x37)]; // 通量剖面線顏色
    /// <summary>
    /// Only the exact form flood2d.flux_lines.N.path matches, with group 1 holding the index
    /// digits. For example "flood2d.flux_lines.3.path" yields "3", while
    /// "flood2d.flux_lines.3.name" does not match.
    /// </summary>
    private static readonly Regex FluxPathKey = new(@"^flood2d\.flux_lines\.(\d+)\.path$", RegexOptions.Compiled); // 通量線 path 鍵 → 第 N 條
    /// <summary>
    /// Seventeen entries keyed by standard identifier, each giving zh, en and ja display text. The
    /// default comparer is case-sensitive ordinal, so a key must match this lowercase spelling
    /// exactly.
    /// </summary>
    internal static readonly Dictionary<string, (string zh, string en, string ja)> IntlLabels = new()
    {
        ["us_usace"] = ("美國 USACE EM 1110-2-1902（新建土石壩邊坡，無擋土牆準則）", "US USACE EM 1110-2-1902 (new embankment dam slopes; no retaining wall criteria)", "米国 USACE EM 1110-2-1902（新設フィルダムの斜面、擁壁の基準なし）"),
        ["us_fhwa_asd"] = ("美國 FHWA 容許應力法（場鑄擋土牆）", "US FHWA allowable stress design (cast-in-place retaining walls)", "米国 FHWA 許容応力度法（場所打ち擁壁）"),
        ["us_aashto_lrfd"] = ("美國 AASHTO LRFD 2007（MSE，抗力係數法，不對照）", "US AASHTO LRFD 2007 (MSE, resistance factor design; not compared)", "米国 AASHTO LRFD 2007（MSE、抵抗係数法のため比較しません）"),
        ["us_aashto_lrfd2024"] = ("美國 AASHTO LRFD（第九版轉引之 2024 選項，抗力係數法，不對照）", "US AASHTO LRFD (2024 option, values cited via the 9th edition; resistance factor design; not compared)", "米国 AASHTO LRFD（第 9 版からの転引による 2024 オプション、抵抗係数法のため比較しません）"),
        ["ec7_da1"] = ("Eurocode 7 DA1（分項係數法，不對照）", "Eurocode 7 DA1 (partial factor method; not compared)", "Eurocode 7 DA1（部分係数法のため比較しません）"),
        ["ec7_da2"] = ("Eurocode 7 DA2（分項係數法，不對照）", "Eurocode 7 DA2 (partial factor method; not compared)", "Eurocode 7 DA2（部分係数法のため比較しません）"),
        ["ec7_da3"] = ("Eurocode 7 DA3（分項係數法，不對照）", "Eurocode 7 DA3 (partial factor method; not compared)", "Eurocode 7 DA3（部分係数法のため比較しません）"),
        ["ec7_gen2_mfa"] = ("Eurocode 7 第二代 MFA（材料係數法，不對照）", "Eurocode 7 second generation MFA (material factor approach; not compared)", "Eurocode 7 第 2 世代 MFA（材料係数法のため比較しません）"),
        ["ec7_gen2_rfa"] = ("Eurocode 7 第二代 RFA（抗力係數法，不對照）", "Eurocode 7 second generation RFA (resistance factor approach; not compared)", "Eurocode 7 第 2 世代 RFA（抵抗係数法のため比較しません）"),
        ["hk_geoguide1"] = ("香港 Geoguide 1（分項係數法，不對照）", "Hong Kong Geoguide 1 (partial factor method; not compared)", "香港 Geoguide 1（部分係数法のため比較しません）"),
        ["jp_road_retaining"] = ("日本 道路擁壁（擁壁工指針）", "Japan road retaining walls (Retaining Wall Guidelines)", "日本 道路擁壁（擁壁工指針）"),
        ["jp_road_embankment"] = ("日本 道路盛土（無擋土牆準則）", "Japan road embankments (no retaining wall criteria)", "日本 道路盛土（擁壁の基準なし）"),
        ["jp_road_earthwork_r6"] = ("日本 道路土工構造物技術基準 令和 7 年 6 月改定（無擋土牆準則）", "Japan Technical Standards for Road Earthwork Structures, revised June 2025 (Reiwa 7) (no retaining wall criteria)", "日本 道路土工構造物技術基準 令和 7 年 6 月改定（擁壁の基準なし）"),
        ["jp_landslide_hrr"] = ("日本 地すべり計畫安全率（無擋土牆準則）", "Japan landslide planned factor of safety (no retaining wall criteria)", "日本 地すべり計画安全率（擁壁の基準なし）"),
        ["jp_residential_fill"] = ("日本 宅地盛土（無擋土牆準則）", "Japan residential fill (no retaining wall criteria)", "日本 宅地盛土（擁壁の基準なし）"),
        ["jp_residential_retaining_mie"] = ("日本 宅地擁壁（三重縣基準）", "Japan residential retaining walls (Mie Prefecture standard)", "日本 宅地擁壁（三重県基準）"),
        ["jp_sabo"] = ("日本 砂防堰堤（無擋土牆準則）", "Japan sabo dams (no retaining wall criteria)", "日本 砂防堰堤（擁壁の基準なし）"),
    };
    /// <summary>
    /// Light and dark shades of the rain color.
    /// </summary>
    private static readonly Color CRain = Color.FromRgb(0x90, 0xCA, 0xF9); // #90CAF9
    private static readonly Color CRainDark = Color.FromRgb(0x0D, 0x47, 0xA1); // #0D47A1

    public static readonly RoutedCommand CommandPaletteCommand = new();
    // 選用進階方案鍵
    private static readonly string[] OptionalAdvancedKeys = new[] { "seepage_fem", "fem_seepage", "newmark", "noncircular", "block", "infiltration", "liquefaction_reduction", "carbon", "jurisdiction", "debris_impact" };
    /// <summary>
    /// Eight top-level section names in a fixed sequence. Some roots that IsPathInStep recognises,
    /// such as geotech, hydrology and scenarios, are not in this list.
    /// </summary>
    private static readonly string[] SectionOrder = ["project", "outflow", "swc", "terrain", "flood2d", "scene", "report", "vars"];
    // 呈現模式切換
    public static readonly RoutedCommand TogglePresentationModeCommand = new();
    /// <summary>
    /// Registered as an attached property owned by MainWindow, so it can be set on any
    /// DependencyObject and not only the window. It holds a string that defaults to null.
    /// </summary>
    private static readonly DependencyProperty OriginalMaskTextProperty = DependencyProperty.RegisterAttached("OriginalMaskText", typeof(string), typeof(MainWindow), new PropertyMetadata(null as string));
    /// <summary>
    /// A separate flag that defaults to false. OriginalMaskText's null default alone cannot tell an
    /// element with no saved text from one whose saved text was null.
    /// </summary>
    private static readonly DependencyProperty HasOriginalMaskProperty = DependencyProperty.RegisterAttached("HasOriginalMask", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
    private static readonly DependencyProperty HiddenForMaskProperty = DependencyProperty.RegisterAttached("HiddenForMask", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
    // 金額敏感葉鍵
    private static readonly string[] SensitiveParamLeafKeys = ["unit_price", "excavation_per_m3", "land_per_m2", "lining_per_m2", "rate_pct", "base_index", "target_index", "profit_pct", "admin_fee_pct", "tax_pct", "total_cost", "budget_ntd", "cost_wan", "price"];
    /// <summary>
    /// The pattern is unanchored, so it finds amounts anywhere in a text. It matches NT$ or 新台幣/新臺幣
    /// amounts, numbers ending in 萬元, 元/unit or 元, and cost labels followed by an optional
    /// separator and number. For example "NT$ 12,000.5", "3,500 元/m³" and "單價：1,200" each match.
    /// </summary>
    private static readonly Regex MonetaryValueRegex = new(@"(NT\$\s*[\d,]+(\.\d+)?|新[臺台]幣\s*[\d,]+(\.\d+)?|[\d,]+(\.\d+)?\s*(萬元|元\s*/\s*[A-Za-z0-9²³\u4e00-\u9fa5]+|元\b)|(單價|複價|總工程費|總經費|直接工程費|間接工程費|間接費|發包工程費|工程造價|造價|管理費|利潤|稅什費|營業稅)\s*[：:=≈為]?\s*\$?[\d,]+(\.\d+)?)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // 剖面／測站圖共用 5 色色盤
    private static readonly Color[] ProfilePalette = [Color.FromRgb(0x15,0x65,0xC0), Color.FromRgb(0xEF,0x6C,0x00), Color.FromRgb(0x2E,0x7D,0x32),
                                                      Color.FromRgb(0x8E,0x24,0xAA), Color.FromRgb(0xC6,0x28,0x28)];
    public static readonly RoutedCommand SaveAsCommand = new();
    public static readonly RoutedCommand NewProjectCommand = new();

    // 數據檔副檔名集合
    private static readonly string[] DataExtensions = [".tif", ".tiff", ".asc", ".csv", ".shp", ".geojson", ".json",
                                                       ".dxf", ".inp", ".txt", ".xyz"];

    // 聚集輔助檔副檔名（Shapefile／栅格影像的附屬檔）
    private static readonly string[] ShapeSidecars = [".shx", ".dbf", ".prj", ".cpg", ".qix", ".sbn", ".sbx"];

    /// <summary>
    /// Path.GetExtension on "dem.tif.aux.xml" returns ".xml", so the ".aux.xml" entry only matches
    /// by comparing the end of the whole file name. ".prj" appears in both sidecar lists.
    /// </summary>
    private static readonly string[] RasterSidecars = [".tfw", ".wld", ".prj", ".aux.xml"];

    // 匯出文件字型族與日期格式選項
    private static readonly (string key, string zh, string en, string ja)[] ReportFontChoices =
    [("default", "現代工程清晰版（微軟正黑體）", "Modern engineering style (Microsoft JhengHei)", "モダン技術書体（Microsoft JhengHei）"),
     ("kaiu_times", "公部門公文版（標楷體＋Times New Roman）", "Government document style (DFKai-SB + Times New Roman)", "官公庁文書体（DFKai-SB＋Times New Roman）"),
     ("jhenghei", "全文微軟正黑體", "Microsoft JhengHei throughout", "全文 Microsoft JhengHei")];

    /// <summary>
    /// Each key is paired with zh, en and ja labels, in the same tuple layout as ReportFontChoices.
    /// </summary>
    private static readonly (string key, string zh, string en, string ja)[] ReportDateStyleChoices =
    [("auto", "依慣例（臺灣為民國紀元）", "By convention (ROC era in Taiwan)", "慣例に従う（台湾は民国紀元）"),
     ("roc", "中華民國紀元", "Republic of China (ROC) era", "中華民国紀元"),
     ("gregorian", "西元", "Gregorian (AD)", "西暦")];

    /// <summary>
    /// A 2×2 image in row order: red, green, blue, white. Each corner has its own distinct color.
    /// </summary>
    private static readonly (byte r, byte g, byte b)[] AuditQuadTexels = [(255, 0, 0), (0, 255, 0), (0, 0, 255), (255, 255, 255)];
    /// <summary>
    /// Four vertices as xyz triples, (0,0,0), (2,0,0), (2,0,2) and (0,0,2), which form a 2-by-2
    /// square in the y = 0 plane.
    /// </summary>
    private static readonly float[] AuditQuadPos = [0f, 0f, 0f, 2f, 0f, 0f, 2f, 0f, 2f, 0f, 0f, 2f];
    /// <summary>
    /// One uv pair per vertex in the same order, so vertex 2 at (2,0,2) gets uv (1,1).
    /// </summary>
    private static readonly float[] AuditQuadUv = [0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f];
    /// <summary>
    /// Entry i is the AuditQuadTexels index expected at vertex i. For example vertex 2 maps to
    /// texel 3.
    /// </summary>
    private static readonly int[] AuditQuadCornerTexel = [0, 1, 3, 2]; // 頂點序 (0,0),(2,0),(2,2),(0,2) 對應左下紅、右下綠、右上白、左上藍
    /// <summary>
    /// Six vertices as xyz triples. They are pairs at x = ±0.1 for heights y = 0, 1 and 2, forming
    /// a strip 0.2 wide and 2 tall in the z = 0 plane.
    /// </summary>
    private static readonly float[] AuditSkinRest = [-0.1f, 0f, 0f, 0.1f, 0f, 0f, -0.1f, 1f, 0f, 0.1f, 1f, 0f, -0.1f, 2f, 0f, 0.1f, 2f, 0f];
    /// <summary>
    /// One value per AuditSkinRest vertex: 0 at y=0, 0.5 at y=1 and 1.0 at y=2, so each value
    /// equals y/2.
    /// </summary>
    private static readonly double[] AuditSkinW1 = [0.0, 0.0, 0.5, 0.5, 1.0, 1.0];

    private static readonly string[] CategorySortOrder = ["水理", "水保", "結構", "大地", "通用"];
    /// <summary>
    /// The body capture is lazy and followed by \s*$, so unlike ExportPlaceholderCommentRegex it
    /// leaves trailing whitespace out of body1.
    /// </summary>
    private static readonly Regex PlaceholderCommentRegex = new(@"^\s*#\s*@placeholder\s*:\s*(?<body1>.+?)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase); // TOML 佔位註解行
    /// <summary>
    /// Splits a body the same way as ExportPlaceholderStructuredRegex, but names the third group
    /// desc. The end anchor makes the lazy desc still stretch to the last closing bracket.
    /// </summary>
    private static readonly Regex PlaceholderDetailRegex = new(@"^(?<path>[^=（(]+?)\s*=\s*(?<val>[^（(]+?)(?:\s*[（(](?<desc>.+?)[）)])?\s*$", RegexOptions.Compiled); // 「點分路徑 = 值（原因）」
    /// <summary>
    /// A mutable static, so its value is shared by every MainWindow instance and defaults to
    /// "zh-TW".
    /// </summary>
    private static string _toolProjLang = "zh-TW";

    // 工具市場選項集
    internal static readonly (string val, string zh, string en, string ja)[] ToolMarketChoices =
    [("tw", "臺灣（現行法規）", "Taiwan (current national codes)", "台湾（現行法規）"),
     ("en", "英國／歐洲（Eurocode 7、BS 等）", "UK & Europe (Eurocode 7, BS, etc.)", "英国・欧州（Eurocode 7・BS など）"),
     ("us", "美國（AASHTO LRFD、USACE 等）", "United States (AASHTO LRFD, USACE, etc.)", "米国（AASHTO LRFD・USACE など）"),
     ("ja", "日本（道路土工指針等）", "Japan (JRA Road Earthwork Guidelines, etc.)", "日本（道路土工指針など）")];

    // 預置縮放倍率表
    private static readonly double[] ZoomPresets = [0.90, 1.00, 1.10, 1.25, 1.40, 1.50, 1.75, 2.00];

    public static readonly RoutedCommand RunCommand = new();

    public static readonly RoutedCommand SaveCommand = new();

    public static readonly RoutedCommand CancelCommand = new();

    /// <summary>
    /// Leaf key names grouped by geometry: single points here, single polygons in PolygonKeys and
    /// lists of polygons in PolygonLists. HashSet lookups here are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> PointKeys = ["at", "from", "to", "post_outlet", "outlet"];
    private static readonly HashSet<string> PolygonKeys = ["polygon", "site_polygon", "boundary", "outer"];
    private static readonly HashSet<string> PolygonLists = ["polygons", "post_polygons", "holes"];
    /// <summary>
    /// Six array names kept as a plain array, so a membership test is a linear scan.
    /// </summary>
    private static readonly string[] LinkArrays = ["links", "ditches", "orifices", "weirs", "pumps", "outlets"];
    /// <summary>
    /// Seven brushes built once from RGB bytes through Frozen and shared by all window instances.
    /// </summary>
    private static readonly Brush SignoffYellow = Frozen(255, 234, 0);
    private static readonly Brush SignoffAmber = Frozen(255, 179, 0);
    private static readonly Brush SignoffOrange = Frozen(251, 140, 0);
    private static readonly Brush SignoffRed = Frozen(229, 57, 53);
    private static readonly Brush SignoffGreen = Frozen(46, 125, 50);
    private static readonly Brush SignoffBlue = Frozen(21, 101, 192);
    private static readonly Brush SignoffCrimson = Frozen(173, 20, 87);
    /// <summary>
    /// A mutable static that is empty by default and shared across all MainWindow instances.
    /// </summary>
    private static string _signoffBy = "";

    /// <summary>
    /// Returns "" when the key is absent or holds a non-string such as a number or null. For
    /// example {"name": 5} gives "".
    /// </summary>
    private static string ReadString(string k, JsonElement s)
    {
        // s must be a JSON object, since TryGetProperty throws InvalidOperationException on other
        // kinds. The ?? "" only guards the nullable return type.
        return s.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>
    /// Appends the button at the end of host.Children and returns it so the caller can adjust it
    /// further.
    /// </summary>
    internal static Button AddButton(Panel host, string text, RoutedEventHandler h, string? tip = null)
    {
        // The right and bottom margins space consecutive buttons in a wrapping panel. A null tip
        // leaves the button without a tooltip.
        Button b = new() { Content = text, Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(10, 4, 10, 4), ToolTip = tip };
        // Each call adds a new subscription, so the handler runs once per click on this button.
        b.Click += h;
        host.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Uses the same logic as ReadString, so lib must also be a JSON object and any non-string
    /// value reads as "".
    /// </summary>
    private static string ReadLibString(string k, JsonElement lib)
    {
        return lib.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>
    /// All tests are ordinal prefix, equality or substring checks, and an unknown step key returns
    /// false. A path can belong to several steps. For example "outflow.area_ha" is true for
    /// hydrology and also for drain through the "outflow." prefix.
    /// </summary>
    internal static bool IsPathInStep(string stepKey, string path)
    {
        // Some prefixes have no trailing dot: "swc.pond" also matches "swc.ponds.0" and
        // "swc.pond_x". "jurisdiction" needs an exact match or the dotted prefix. The ".rainfall"
        // substring makes "swc.catchments.0.rainfall_mm" a hydrology path.
        return stepKey switch
        {
            "site" => path.StartsWith("project.", StringComparison.Ordinal) || path.StartsWith("terrain.", StringComparison.Ordinal) || path.StartsWith("earthwork.", StringComparison.Ordinal),
            "hydrology" => path.StartsWith("hydrology.", StringComparison.Ordinal) || path == "outflow.area_ha" || path == "outflow.tc_hr" || path == "outflow.c_pre" || path == "outflow.c_post" || path.Contains(".rainfall", StringComparison.Ordinal) || path.Contains(".horner", StringComparison.Ordinal) || path.StartsWith("swc.catchments.", StringComparison.Ordinal),
            "drain" => path.StartsWith("outflow.", StringComparison.Ordinal) || path.StartsWith("flood2d.", StringComparison.Ordinal) || path.StartsWith("site_retention.", StringComparison.Ordinal) || path.StartsWith("swc.ditches.", StringComparison.Ordinal) || path.StartsWith("swc.sediment.", StringComparison.Ordinal) || path.StartsWith("swc.pond", StringComparison.Ordinal),
            "slope" => path.StartsWith("swc.slopes.", StringComparison.Ordinal) || path.StartsWith("swc.walls.", StringComparison.Ordinal) || path.StartsWith("swc.check_dams.", StringComparison.Ordinal) || path.StartsWith("swc.gabion", StringComparison.Ordinal) || path.StartsWith("swc.mse", StringComparison.Ordinal) || path.StartsWith("geotech.", StringComparison.Ordinal),
            "scenario" => path == "jurisdiction" || path.StartsWith("jurisdiction.", StringComparison.Ordinal) || path.StartsWith("scenarios.", StringComparison.Ordinal) || path.StartsWith("sweeps.", StringComparison.Ordinal) || path.StartsWith("report.", StringComparison.Ordinal) || path.StartsWith("cad.", StringComparison.Ordinal)
            ,
            _ => false
        };
    }

    /// <summary>
    /// Tests whether the group name contains any of several keywords for the step, and returns
    /// false for an unknown step key. A name holding keywords of two steps, such as both 排水 and 邊坡,
    /// is true for drain and for slope.
    /// </summary>
    internal static bool IsGroupInStep(string stepKey, string group)
    {
        return stepKey switch
        {
            "site" => group.Contains("地形", StringComparison.Ordinal) || group.Contains("挖填", StringComparison.Ordinal) || group.Contains("土方", StringComparison.Ordinal) || group.Contains("整地", StringComparison.Ordinal),
            "hydrology" => group.Contains("水文", StringComparison.Ordinal) || group.Contains("雨量", StringComparison.Ordinal),
            "drain" => group.Contains("出流", StringComparison.Ordinal) || group.Contains("排水", StringComparison.Ordinal) || group.Contains("滯洪", StringComparison.Ordinal) || group.Contains("沉砂", StringComparison.Ordinal) || group.Contains("淹水", StringComparison.Ordinal) || group.Contains("保水", StringComparison.Ordinal) || group.Contains("管網", StringComparison.Ordinal),
            "slope" => group.Contains("邊坡", StringComparison.Ordinal) || group.Contains("擋土", StringComparison.Ordinal) || group.Contains("野溪", StringComparison.Ordinal) || group.Contains("防砂壩", StringComparison.Ordinal) || group.Contains("液化", StringComparison.Ordinal) || group.Contains("基樁", StringComparison.Ordinal) || group.Contains("開挖", StringComparison.Ordinal) || group.Contains("蛇籠", StringComparison.Ordinal) || group.Contains("加勁", StringComparison.Ordinal),
            "scenario" => group.Contains("規範", StringComparison.Ordinal) || group.Contains("方案", StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Accepts any ItemsControl, so it works for a ContextMenu, a Menu or a parent MenuItem.
    /// </summary>
    private static void AddMenuItem(ItemsControl cm, string header, RoutedEventHandler handler, string? gesture = null)
    {
        // InputGestureText is display text only in WPF and binds no key. A null gesture shows an
        // empty string.
        var mi = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        mi.Click += handler;
        cm.Items.Add(mi);
    }

    /// <summary>
    /// A name containing 混凝土 is always rejected, even though it contains 土. Otherwise the result is
    /// true when the name contains 土, or when 0 &lt; g &lt; 21. For example "砂岩" gives true with
    /// g=20, false with g=21 and false with g=0.
    /// </summary>
    internal static bool IsSoilLike(string nm, double g)
    {
        return !nm.Contains("混凝土") && (nm.Contains('土') || (g > 0 && g < 21));
    }

    /// <summary>
    /// Null input becomes "". HtmlEncode escapes &lt;, &gt;, &amp;, double quotes and apostrophes,
    /// so the result also fits inside quoted attribute values.
    /// </summary>
    internal static string EscapeHtml(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Has the same body as EscapeHtml, so the two return identical output for every input.
    /// </summary>
    internal static string EscapeHtmlText(string s) => WebUtility.HtmlEncode(s ?? "");
}
