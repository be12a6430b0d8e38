/*
 * Gathers startup-level contracts: topology diagnostic kinds, the tile basemap interface behind
 * the drawing canvas backdrop, classes of regulation-title constants, and status enums for
 * referral visibility, impact colours, traffic lights, sign-off badges, parameter kinds and TOML
 * token kinds. Only the interface carries behaviour. The constant classes repeat several titles as
 * separate literals, so editing one leaves the same title unchanged elsewhere.
 */
using System.Text.Json;
using HydroStudio.Contracts;

namespace HydroStudio;

/// <summary>
/// Members sit several to a line only for layout; values still run in order from ReverseSlope as 0
/// to DikeCrest2d as 11.
/// </summary>
internal enum TopoDiagKind
{
    ReverseSlope, FlatSlope, ElevationError,
    MissingEndpoint, IsolatedNode, NoOutfall, OutOfBounds,
    ZeroLength, OverlappingLink,
    RoadBridge12, RoadBridge1d, DikeCrest2d,
}

/// <summary>Anything that supplies web-map raster tiles for the drawing
/// canvas backdrop. <c>Tiles</c> runs on the UI thread every frame (cached
/// tiles return instantly); the result must be frozen (thread-affine,
/// kept alive by its own caches). <c>TileArrived</c> fires when a fetch
/// completes so the canvas repaints.</summary>
internal interface ITileBasemap
{
    /// <summary>
    /// Each returned tuple pairs a frozen image with a position and two axis vectors. The caller
    /// can therefore place a tile at any orientation and scale, not only axis-aligned.
    /// </summary>
    System.Collections.Generic.List<(System.Windows.Point Pos,
        System.Windows.Vector XAxis, System.Windows.Vector YAxis,
        System.Windows.Media.Imaging.BitmapSource Image)>
        Tiles(System.Windows.Rect view, double metersPerPixel);

    event System.Action? TileArrived;

    string AttributionText { get; }

    /// <summary>
    /// Offline and the three counters below are read-only here, so the implementer alone decides
    /// when they change.
    /// </summary>
    bool Offline { get; }

    int Downloaded { get; }

    int FromCache { get; }

    int InFlight { get; }
}

/// <summary>
/// Each title appears twice: a Zh constant holding the bare Chinese title, and an En constant that
/// puts the same Chinese title in parentheses after an English one. Changing a title means editing
/// both members of the pair.
/// </summary>
internal static class RefSourceNames
{
    // Governing Taiwan sources, by Chinese and English title.
    public const string SwcTechRegsZh = "水土保持技術規範";

    public const string SwcHandbookZh = "水土保持手冊";

    public const string SeismicCodeZh = "建築物耐震設計規範";

    public const string OutflowCriteriaZh =
        "出流管制計畫書與規劃書檢核基準及洪峰流量計算方法";

    public const string LandUseSurveyRegsZh = "國土利用現況調查辦法";

    public const string OutflowManualZh = "出流管制技術手冊";

    public const string ConcreteCodeZh = "混凝土結構設計規範";

    public const string SwcTechRegsEn =
        "Soil and Water Conservation Technical Regulations (水土保持技術規範)";

    public const string SwcHandbookEn =
        "Soil and Water Conservation Handbook (水土保持手冊)";

    public const string SeismicCodeEn =
        "Seismic Design Code for Buildings (建築物耐震設計規範)";

    public const string OutflowCriteriaEn =
        "Review Criteria for Runoff Control Plans and Planning Reports and Peak Flow Calculation Methods (出流管制計畫書與規劃書檢核基準及洪峰流量計算方法)";

    public const string LandUseSurveyRegsEn =
        "Regulations for the Survey of Current Land Use (國土利用現況調查辦法)";

    public const string OutflowManualEn =
        "Runoff Control Technical Manual (出流管制技術手冊)";

    public const string ConcreteCodeEn =
        "Design Code for Concrete Structures (混凝土結構設計規範)";
}

/// <summary>
/// Besides law titles, LangZh and LangJa hold language names written in their own scripts. Several
/// titles here equal constants in the sibling classes but are separate literals.
/// </summary>
internal static class HelpLawNames
{
    internal const string Swc = "水土保持技術規範";

    internal const string RunoffManual = "出流管制技術手冊";

    internal const string FoundationCode = "建築物基礎構造設計規範";

    internal const string UrbanRoadCode = "市區道路及附屬工程設計規範";

    internal const string BuildingTech = "建築技術規則";

    internal const string RunoffReviewRules =
        "出流管制計畫書與規劃書審核監督及免辦認定辦法";

    internal const string BuildingTechDesign = "建築技術規則建築設計施工編";

    internal const string SeismicCode = "建築物耐震設計規範";

    internal const string RunoffRules = "出流管制辦法";

    internal const string WaterAct = "水利法";

    internal const string LangZh = "繁體中文";

    internal const string LangJa = "日本語";
}

/// <summary>
/// Jp-prefixed members hold Japanese-language titles. JpConcreteDesign begins with the full
/// JpConcrete text plus a bracketed suffix, so a prefix match on JpConcrete also matches it.
/// </summary>
internal static class RegNames
{
    public const string BldgFoundation  = "建築物基礎構造設計規範";
    public const string ConcreteCode    = "混凝土結構設計規範";
    public const string BldgConcrete    = "建築物混凝土結構設計規範";
    public const string SwcHandbook     = "水土保持手冊";
    public const string SwcRegs         = "水土保持技術規範";
    public const string HighwayBridge   = "公路橋梁設計規範";
    public const string RiverCrossing   = "跨河構造物設置審核要點";
    public const string SewerFacility   = "下水道工程設施標準";
    public const string JpRetainingWall = "道路土工－擁壁工指針";
    public const string JpCulvert       = "道路土工－カルバート工指針";
    public const string JpConcrete      = "コンクリート標準示方書";
    public const string JpConcreteDesign = "コンクリート標準示方書［設計編］";
    public const string JpSaboPlan      = "砂防基本計画策定指針（土石流・流木対策編）";
    public const string JpBridgeSub     = "道路橋示方書・同解説 Ⅳ下部構造編";
    public const string JpLandImprovement = "土地改良事業計画設計基準・設計「水路工」";
    public const string JpSewerFacility = "下水道施設計画・設計指針と解説";
    public const string JpSewerStructure = "下水道構造物設計基準";
    public const string JpBldgFoundation = "建築基礎構造設計指針";
    public const string JpEarthRetaining = "山留め設計施工指針";
}

/// <summary>
/// R08 is a shorter title than OutflowCriteriaZh, which begins with the same text. The two strings
/// therefore do not compare equal.
/// </summary>
internal static class ParamRegNames
{
    public const string R01 = "建築物基礎構造設計規範";
    public const string R02 = "建築物耐震設計規範";
    public const string R03 = "水土保持技術規範";
    public const string R04 = "非都市土地開發審議作業規範";
    public const string R05 = "山坡地土地可利用限度分類標準";
    public const string R06 = "水土保持手冊";
    public const string R07 = "公路橋梁設計規範";
    public const string R08 = "出流管制計畫書與規劃書檢核基準";
}

/// <summary>
/// Shown is the zero default. Each hidden member names a distinct reason, so a plain visible-or-not
/// test only needs to compare against Shown.
/// </summary>
internal enum ReferralBoardVisibility
{
    Shown,
    HiddenSealed,
    HiddenNotLicensed,
    HiddenNonCommercial,
}

/// <summary>
/// This enum and TrafficLightStatus are distinct types that both start with Green as 0. A cast
/// through int would map Blue to Yellow and Orange to Red.
/// </summary>
public enum NumericImpactLevel
{
    Green,
    Blue,
    Orange,
}

public enum TrafficLightStatus
{
    Green,
    Yellow,
    Red,
}

public enum ParamSignoffBadgeKind
{
    NotApplicable,
    Pending,
    Confirmed,
    Locked,
}

/// <summary>
/// Integer, FormulaDisplay and FormulaResult follow Action. The first nine members hold values 0
/// through 8, and the last three hold 9 to 11.
/// </summary>
public enum ParamKind
{
    Number,
    Bool,
    Choice,
    Text,
    Table,
    List,
    Element,
    Map,
    Action,
    Integer,
    FormulaDisplay,
    FormulaResult,
}

/// <summary>
/// Plain is zero, so a token kind left at its default reads as Plain.
/// </summary>
internal enum TomlTokenKind
{
    Plain,
    Section,
    Key,
    String,
    Number,
    Bool,
    Comment,
}
