/*
 * Immutable records carry the readouts of a plan ruler and a section ruler, each with a prebuilt
 * summary string, plus a utility obstacle that a profile crosses. A separate mutable class
 * describes a profile node whose position can change after it is created.
 */
namespace HydroStudio;

/// <summary>
/// Models for single-line longitudinal profile renderer and visual ruler readouts.
/// </summary>
public sealed record PlanRulerResult(
    double SegmentHorizontalDistM,
    double AzimuthDeg,
    double TotalPolylineLengthM,
    double? PolygonAreaM2,
    double? PolygonPerimeterM,
    IReadOnlyList<(double StationM, double GroundZ)> MiniProfileSamples,
    double? MinElevM,
    double? MaxElevM,
    double? AvgSlopePct,
    string SummaryText);

public sealed record SectionRulerResult(
    System.Windows.Point StartWorld,
    System.Windows.Point EndWorld,
    double DeltaXM,
    double DeltaZM,
    double SlopeLengthM,
    double SlopePercent,
    double? SlopeRatioN,
    string SlopeDualText,
    string SummaryText);

/// <summary>
/// MinClearanceReqM is 0.3 unless the caller passes another value; the other four values are
/// required.
/// </summary>
public sealed record CrossingUtilityObstacle(
    string Name,
    double StationM,
    double CenterElevM,
    double DiameterM,
    double MinClearanceReqM = 0.3);

/// <summary>
/// Only StationM and InvertOrGradeElevM have setters, so they are the only values that change after
/// creation; all other properties are fixed by the initializer.
/// </summary>
public sealed class ProfileDraggableNode
{
    public int Index { get; init; }
    public string NodeId { get; init; } = "";
    public string Kind { get; init; } = "sewer_manhole";
    public double StationM { get; set; }
    public double InvertOrGradeElevM { get; set; }
    public double GroundElevM { get; init; }
    public double PipeDiameterM { get; init; } = 0.6;
    public double ManningN { get; init; } = 0.013;
    /// <summary>
    /// Defaults to the shared empty array, so it is non-null unless an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<string> ParamPaths { get; init; } = Array.Empty<string>();
}
