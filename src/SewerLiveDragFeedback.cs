namespace HydroStudio;

/// <summary>
/// Real-time pipe/manhole feedback published while the user drags a sewer canvas handle.
/// </summary>
public sealed record SewerLiveDragFeedback(
    int NodeIndex,
    string NodeId,
    double NewElevM,
    double? UpstreamSlope,
    double? DownstreamSlope,
    double? UpstreamFullVelMps,
    double? DownstreamFullVelMps,
    double MinCoverDepthM,
    double? MinUtilityClearanceM,
    string? CollidingUtilityName,
    TrafficLightStatus Light,
    string Headline,
    string DetailLine1,
    string DetailLine2);
