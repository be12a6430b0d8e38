using System.Windows;

namespace HydroStudio;

/// <summary>
/// One labelled cross-section dimension exposed as an editable canvas hit target.
/// </summary>
public sealed record EditableSectionDim(
    string Key,
    string DisplayLabel,
    double CurrentValue,
    string Unit,
    Rect HitRectScreen,
    Point AnchorScreen);
