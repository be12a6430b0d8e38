using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// Thin accessor for the brushes of the active theme. Each brush is looked up
/// by its resource key in the application resources.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// The cast throws when a key is missing or holds a non-brush resource, and the lookup runs on
    /// every property read, so a theme swap is picked up.
    /// </summary>
    private static Brush B(string k) => (Brush)System.Windows.Application.Current.Resources[k];

    /// <summary>
    /// Each key must exist in the merged application resources before any row is drawn.
    /// </summary>
    public static Brush Success => B("Success");
    public static Brush SuccessSoft => B("SuccessSoft");
    public static Brush Danger => B("Danger");
    public static Brush DangerSoft => B("DangerSoft");
    public static Brush Warning => B("Warning");
    public static Brush WarningSoft => B("WarningSoft");
    public static Brush Muted => B("Muted");
    public static Brush Ink => B("Ink");
    public static Brush Primary => B("Primary");
    public static Brush Accent => B("Accent");
    public static Brush AccentSoft => B("AccentSoft");
    public static Brush Line => B("Line");
    public static Brush SurfaceAlt => B("SurfaceAlt");
}
