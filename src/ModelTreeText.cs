/*
 * Formats the short detail labels shown beside data-tree nodes, in Chinese, English or Japanese
 * via UiI18n.Pick. These cover counts of points, layers, supports and vertices, as well as grid
 * spacing, dam height and node elevations.
 */
namespace HydroStudio;

/// <summary>
/// Zh/En/Ja detail strings for the data tree nodes: counts, coordinates and geology details.
/// </summary>
internal static class ModelTreeText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string SurveyPoints(int n) => P($"測點 {n}", $"{n} survey points", $"測点 {n}");
    /// <summary>
    /// The 0.# format drops a trailing zero: dx 2.0 prints "Grid 2 m", and 12.5 prints "Grid 12.5
    /// m".
    /// </summary>
    public static string GridSize(double dx) => P($"網格 {dx:0.#} m", $"Grid {dx:0.#} m", $"格子 {dx:0.#} m");
    public static string Points(int n) => P($"{n} 點", $"{n} points", $"{n} 点");

    // Hydraulics / reporting node details.
    public static string Outfall => P("放流口", "Outfall", "放流口");
    public static string StorageNode => P("貯留節點", "Storage node", "貯留ノード");
    public static string Manhole => P("人孔", "Manhole", "マンホール");
    /// <summary>
    /// kind is inserted as passed. inv and rim always print two decimals, so 12 appears as "12.00".
    /// </summary>
    public static string NodeInvertRim(string kind, double inv, double rim)
        => P($"{kind} · 底 {inv:0.00} / 頂 {rim:0.00} m", $"{kind} · invert {inv:0.00} / rim {rim:0.00} m", $"{kind} · 底 {inv:0.00} / 天端 {rim:0.00} m");
    /// <summary>
    /// Only the English text changes with n: 1 gives "1 soil layer", while 0 and 2 take the plural.
    /// Chinese and Japanese have no plural form, and Supports below follows the same pattern.
    /// </summary>
    public static string SoilLayers(int n)
    {
        string zh = $"{n} 土層";
        string en = $"{n} {(n == 1 ? "soil layer" : "soil layers")}";
        return P(zh, en, $"{n} 土層");
    }

    public static string Supports(int n)
    {
        string zh = $"{n} 支撐";
        string en = $"{n} {(n == 1 ? "support" : "supports")}";
        return P(zh, en, $"{n} 支保");
    }

    public static string DamHeight(double h) => P($"壩高 {h:0.##} m", $"Dam height {h:0.##} m", $"堤高 {h:0.##} m");
    public static string SptPoints(int n) => P($"SPT {n} 點", $"SPT {n} points", $"SPT {n} 点");

    public static string Overrides(int n) => P($"覆寫 {n} 項", $"{n} overrides", $"上書き {n} 項目");

    public static string Vertices(int n) => P($"{n} 頂點", $"{n} vertices", $"{n} 頂点");
    public static string Bends(int n) => P($"{n} 折點", $"{n} vertices", $"{n} 折れ点");
}
