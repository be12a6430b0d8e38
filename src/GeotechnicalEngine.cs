/*
 * Immutable records holding a sensitivity scan: one bar per input with outputs at four
 * perturbations, grouped into a report with a base metric.
 */
namespace HydroStudio;

/// <summary>
/// SwingAbs and IsTopControllingFactor are stored as given, not derived here from the four outputs.
/// </summary>
public sealed record TornadoBarResult(
    string Path,
    string Label,
    double BaseInput,
    string InputUnit,
    double BaseOutput,
    double OutputMinus20Pct,
    double OutputMinus10Pct,
    double OutputPlus10Pct,
    double OutputPlus20Pct,
    double SwingAbs,
    bool IsTopControllingFactor);

/// <summary>
/// Bar order is whatever the producer supplies.
/// </summary>
public sealed record TornadoScanReport(
    string ModuleName,
    string MetricLabel,
    string MetricUnit,
    double BaseMetricValue,
    IReadOnlyList<TornadoBarResult> SortedBars,
    string ControllingFactorSummary);
