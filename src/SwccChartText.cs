/*
 * Returns the localized legend labels for the θ(ψ) and kr(ψ) series of the soil-water
 * characteristic curve chart, plus the title of its log-scaled suction axis.
 */
namespace HydroStudio;

/// <summary>
/// Zh/En/Ja texts for the soil-water characteristic curve chart.
/// </summary>
internal static class SwccChartText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string ThetaLegend => P("θ(ψ) 含水量", "θ(ψ) water content", "θ(ψ) 体積含水率");
    public static string KrLegend => P("kr(ψ) 相對透水度", "kr(ψ) relative permeability", "kr(ψ) 比透水係数");

    public static string SuctionAxis
        => P("基質吸力水頭 |ψ| (m，對數軸)", "Matric suction head |ψ| (m, log scale)", "マトリックサクション水頭 |ψ| (m、対数軸)");
}
