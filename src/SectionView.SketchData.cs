/*
 * Defines the plain data carried by SectionView: three sketch-input classes, a record describing
 * one trial surface, and a deconstructor for ForceVec. The sketch classes have only init-only
 * properties with defaults, so an empty object initializer still gives a complete set of values,
 * and nothing can change after construction. TrialSurfaceInfo is a positional record, so two
 * instances with equal fields compare equal. ForceVec's Deconstruct allows it to be unpacked into
 * a five-element tuple.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
    // ------------------------------------------------------------------
    // 資料結構
    // ------------------------------------------------------------------
    public sealed class WallSketchData
    {
        /// <summary>
        /// Every wall property has a default, so a caller sets only what differs. For example, new
        /// WallSketchData { Height = 6.0 } keeps StemTop 0.30 and StemBottom 0.45.
        /// </summary>
        public string Type { get; init; } = "inverted_t";
        public double Height { get; init; } = 4.0;
        public double StemTop { get; init; } = 0.30;
        public double StemBottom { get; init; } = 0.45;
        public double BaseThickness { get; init; } = 0.50;
        public double Toe { get; init; } = 0.70;
        public double Heel { get; init; } = 1.65;
        public double TopWidth { get; init; } = 0.50;
        public double BaseWidth { get; init; } = 2.20;
        public double FrontSlope { get; init; } = 0.20;
        public double KeyWidth { get; init; } = 0.40;
        public bool BatterFront { get; init; } = false;
        public double KeyDepth { get; init; } = 0.0;
        public double KeyX { get; init; } = 0.0;
        public double PassiveDepth { get; init; } = 0.0;
        public double BackfillSlopeDeg { get; init; } = 0.0;
        public double SurchargeKpa { get; init; } = 0.0;
        public double WaterHeight { get; init; } = 0.0;
        // 自訂截面 polygon 清單 (pts, isMat, label)
        public List<(Point[] pts, bool isMat, string label)>? CustomBodies { get; init; }
    }

    /// <summary>
    /// Like the wall data, every dam value is init-only with a default.
    /// </summary>
    public sealed class DamSketchData
    {
        public double Ha { get; init; } = 7.0;
        public double He { get; init; } = 5.5;
        public double Crest { get; init; } = 2.0;
        public double DsSlope { get; init; } = 0.20;
        public double UsSlope { get; init; } = 0.80;
        public double BedSlope { get; init; } = 0.08;
        public double DepositRatio { get; init; } = 0.6667;
        public double ToeKey { get; init; } = 0.0;
        public double SpillwayBottom { get; init; } = 8.0;
        public double SpillwaySlope { get; init; } = 0.5;
    }

    public sealed class PondSketchData
    {
        public double BottomElev { get; init; } = 20.0;
        public double TopElev { get; init; } = 22.5;
        public double Length { get; init; } = 40.0;
        public double Width { get; init; } = 24.0;
        public double SideSlope { get; init; } = 0.5;
        public double Freeboard { get; init; } = 0.30;
        /// <summary>
        /// These nullable values have no default and stay null unless given, which keeps "not set"
        /// apart from zero.
        /// </summary>
        public double? OrificeInvert { get; init; }
        public double? OrificeDia { get; init; }
        public double? TempOrificeInvert { get; init; }
        public double? TempOrificeDia { get; init; }
        public double? WeirCrest { get; init; }
        public double? WeirLength { get; init; }
        /// <summary>
        /// Null by default, so no storage curve exists unless one is supplied.
        /// </summary>
        public List<Point>? StorageCurve { get; init; }
    }

    /// <summary>
    /// Center and Radius are nullable, so an instance can be built without a center or radius.
    /// </summary>
    internal sealed record TrialSurfaceInfo(
        string KeyId,
        string SourceLabel,
        double Fs,
        Point? Center,
        double? Radius,
        Point[] ArcPts,
        double MaxDepthM,
        double XAtMaxDepth,
        double ZGroundAtMax,
        double ZArcAtMax,
        bool IsShallowSkin);

    internal sealed partial record ForceVec
    {
        /// <summary>
        /// The out parameters come in a fixed order (Name, From, To, Value, Color), and tuple
        /// patterns depend on that order.
        /// </summary>
        public void Deconstruct(out string Name, out Point From, out Point To, out double Value, out Color Color)
        {
            Name = this.Name;
            From = this.From;
            To = this.To;
            Value = this.Value;
            Color = this.Color;
        }
    }
}
