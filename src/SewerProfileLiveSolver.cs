/*
 * Gives live traffic-light feedback while a profile node is dragged, without changing any stored
 * data. EvaluateNodeDrag validates the index and sends road PVI nodes to EvaluateRoadPviDrag. Any
 * other node is treated as a sewer invert: it gets slopes to its neighbours from the new
 * elevation, full-pipe Manning velocities, the least cover around the node, and clearance to
 * crossing utilities in the two adjacent spans. These checks become red, yellow or green, with a
 * label from the first check that fails. The result is packed into SewerLiveDragFeedback with
 * display strings from CanvasRulerText.
 */
using System;
using System.Collections.Generic;

namespace HydroStudio;

public static class SewerProfileLiveSolver
{
    // Full-pipe Manning velocity; zero for non-positive slope or invalid inputs
    public static double ComputeFullPipeVelocity(double diameterM, double slopeAbs, double manningN = 0.013)
    {
        if (diameterM <= 0.01 || slopeAbs <= 1e-9 || manningN <= 1e-5) return 0;
        // A full circular pipe has hydraulic radius D/4. Example: D 0.4, S 0.005, n 0.013 gives R
        // 0.1, R^(2/3) ≈ 0.2154, √S ≈ 0.0707, V ≈ 76.92 × 0.2154 × 0.0707 ≈ 1.17 m/s.
        double r = diameterM / 4.0;
        return (1.0 / manningN) * Math.Pow(r, 2.0 / 3.0) * Math.Sqrt(slopeAbs);
    }

    /// <summary>
    /// Recomputes local pipe hydraulics and clearances live as the user drags a profile invert handle.
    /// Does not affect the dialog solver; display-only.
    /// </summary>
    public static SewerLiveDragFeedback EvaluateNodeDrag(
        IReadOnlyList<ProfileDraggableNode>? nodes,
        int dragIdx,
        double newElevM,
        IReadOnlyList<CrossingUtilityObstacle>? obstacles = null)
    {
        // An out-of-range index returns green feedback carrying the invalid-node message instead
        // of throwing.
        if (nodes == null || dragIdx < 0 || dragIdx >= nodes.Count)
            return new SewerLiveDragFeedback(dragIdx, "", newElevM, null, null, null, null, 0, null, null, TrafficLightStatus.Green, CanvasRulerText.InvalidNode, "", "");

        if (nodes[dragIdx].Kind == "road_pvi")
            return EvaluateRoadPviDrag(nodes, dragIdx, newElevM);

        // Diameter is floored at 0.2 m, and n falls back to 0.013 when it is not positive.
        double D = Math.Max(0.2, nodes[dragIdx].PipeDiameterM);
        double n = nodes[dragIdx].ManningN > 0 ? nodes[dragIdx].ManningN : 0.013;

        double? slopeIn = null;
        double? vIn = null;

        if (dragIdx > 0)
        {
            var prev = nodes[dragIdx - 1];
            // The station gap is floored at 0.1 m so coincident stations cannot divide by zero.
            // Slope is positive when upstream is higher: prev 10.00, new 9.90, gap 20 gives 0.005.
            // Velocity uses the upstream pipe's diameter and n.
            double dist = Math.Max(0.1, nodes[dragIdx].StationM - prev.StationM);
            slopeIn = (prev.InvertOrGradeElevM - newElevM) / dist;
            if (slopeIn > 0)
                vIn = ComputeFullPipeVelocity(Math.Max(0.2, prev.PipeDiameterM), slopeIn.Value, prev.ManningN > 0 ? prev.ManningN : n);
            else vIn = 0;
        }

        double? slopeOutDraw = null;
        double? vOutDraw = null;
        if (dragIdx + 1 < nodes.Count)
        {
            var next = nodes[dragIdx + 1];
            double dist = Math.Max(0.1, next.StationM - nodes[dragIdx].StationM);
            // The outgoing span is the dragged node's own pipe, so its D and n are used.
            slopeOutDraw = (newElevM - next.InvertOrGradeElevM) / dist;
            if (slopeOutDraw > 0)
                vOutDraw = ComputeFullPipeVelocity(D, slopeOutDraw.Value, n);
            else vOutDraw = 0;
        }

        // Cover is ground minus crown (invert + D): ground 12.0, invert 9.9, D 0.4 gives 1.7. The
        // minimum is taken with both neighbours; the downstream one uses the dragged D, because
        // that span is the dragged node's pipe.
        double cover = nodes[dragIdx].GroundElevM - (newElevM + D);
        if (dragIdx > 0)
        {
            var prev = nodes[dragIdx - 1];
            cover = Math.Min(cover, prev.GroundElevM - (prev.InvertOrGradeElevM + Math.Max(0.2, prev.PipeDiameterM)));
        }
        if (dragIdx + 1 < nodes.Count)
        {
            var next = nodes[dragIdx + 1];
            cover = Math.Min(cover, next.GroundElevM - (next.InvertOrGradeElevM + D));
        }

        double? minClearance = null;
        string? firstClash = null;
        if (obstacles != null && obstacles.Count > 0)
        {
            foreach (var o in obstacles)
            {
                double? localCenter = null;
                double localD = D;
                // An obstacle exactly at the dragged station matches both spans and takes the
                // upstream branch; an obstacle outside both spans is skipped. t places it linearly
                // along the span.
                if (dragIdx > 0 && o.StationM >= nodes[dragIdx - 1].StationM - 1e-6 && o.StationM <= nodes[dragIdx].StationM + 1e-6)
                {
                    var p = nodes[dragIdx - 1];
                    double t = Math.Clamp((o.StationM - p.StationM) / Math.Max(0.1, (nodes[dragIdx].StationM - p.StationM)), 0, 1);
                    localCenter = p.InvertOrGradeElevM + (newElevM - p.InvertOrGradeElevM) * t;
                    localD = Math.Max(0.2, p.PipeDiameterM);
                }
                else if (dragIdx + 1 < nodes.Count && o.StationM >= nodes[dragIdx].StationM - 1e-6 && o.StationM <= nodes[dragIdx + 1].StationM + 1e-6)
                {
                    var nx = nodes[dragIdx + 1];
                    double t = Math.Clamp((o.StationM - nodes[dragIdx].StationM) / Math.Max(0.1, (nx.StationM - nodes[dragIdx].StationM)), 0, 1);
                    localCenter = newElevM + (nx.InvertOrGradeElevM - newElevM) * t;
                    localD = D;
                }

                if (localCenter == null)
                    continue;
                // Clearance is centre distance minus the sum of radii, so negative means overlap.
                // Invert 9.0, D 0.4 gives centre 9.2; an obstacle centred at 9.8 with diameter 0.3
                // gives 0.6 − 0.35 = 0.25, which is tight but not a collision.
                double pipeCenter = localCenter.Value + localD * 0.5;
                double clearance = Math.Abs(pipeCenter - o.CenterElevM) - (localD * 0.5 + o.DiameterM * 0.5);
                // firstClash ends as the obstacle with the smallest clearance, not the first one
                // met.
                if (minClearance == null || clearance < minClearance)
                {
                    minClearance = clearance;
                    firstClash = o.Name;
                }
            }
        }

        // A slope at or below 0.0001 counts as adverse, while an end with no neighbour is not
        // judged.
        bool isAdverse = (slopeIn != null && slopeIn <= 0.0001) || (slopeOutDraw != null && slopeOutDraw <= 0.0001);
        bool isCoverSevere = cover < 0.6;
        bool isCoverShallow = cover < 1.0;
        bool isCollision = minClearance != null && minClearance < 0.05;
        bool isTight = minClearance != null && minClearance < 0.30;

        // A velocity is red outside 0.6–4.5 m/s and yellow outside 0.8–3.0 m/s. A non-positive
        // slope gives velocity 0, but that case is already labelled adverse first.
        bool isVBad =
            (vIn != null && (vIn < 0.6 || vIn > 4.5)) ||
            (vOutDraw != null && (vOutDraw < 0.6 || vOutDraw > 4.5));

        bool isVWarn =
            (vIn != null && (vIn < 0.8 || vIn > 3.0)) ||
            (vOutDraw != null && (vOutDraw < 0.8 || vOutDraw > 3.0));

        TrafficLightStatus status;
        string label;
        // Label priority when red is adverse, collision, severe cover, then velocity; when yellow
        // it is tight, shallow cover, then velocity.
        if (isAdverse || isCollision || isCoverSevere || isVBad)
        {
            status = TrafficLightStatus.Red;
            label = isAdverse ? CanvasRulerText.SewerAdverse :
                    isCollision ? CanvasRulerText.SewerCollision(firstClash) :
                    isCoverSevere ? CanvasRulerText.SewerCoverSevere :
                    CanvasRulerText.SewerVelocityBad;
        }
        else if (isCoverShallow || isTight || isVWarn)
        {
            status = TrafficLightStatus.Yellow;
            label = isTight ? CanvasRulerText.SewerTight(firstClash, minClearance) :
                    isCoverShallow ? CanvasRulerText.SewerCoverShallow(cover) :
                    CanvasRulerText.SewerVelocityWarn;
        }
        else
        {
            status = TrafficLightStatus.Green;
            label = CanvasRulerText.SewerOk;
        }

        // Slopes are shown as percentages, and a missing side is shown as the start manhole or the
        // outfall.
        string incoming = slopeIn.HasValue ? CanvasRulerText.SewerUpstream(slopeIn.Value * 100, vIn ?? 0) : CanvasRulerText.SewerStartManhole;
        string outgoing = slopeOutDraw.HasValue ? CanvasRulerText.SewerDownstream(slopeOutDraw.Value * 100, vOutDraw ?? 0) : CanvasRulerText.SewerOutfall;
        string clash = minClearance.HasValue ? CanvasRulerText.SewerClearance(minClearance.Value, firstClash) : CanvasRulerText.SewerNoCrossing;

        return new SewerLiveDragFeedback(
            dragIdx, nodes[dragIdx].NodeId, newElevM,
            slopeIn, slopeOutDraw, vIn, vOutDraw, cover, minClearance, firstClash,
            status, CanvasRulerText.SewerStatus(label, nodes[dragIdx].NodeId, newElevM), incoming + " ｜ " + outgoing, CanvasRulerText.SewerCover(cover, clash));
    }

    /// <summary>
    /// Recomputes local road vertical-curve grade changes and cut/fill as the user drags a PVI.
    /// Display-only.
    /// </summary>
    private static SewerLiveDragFeedback EvaluateRoadPviDrag(
        IReadOnlyList<ProfileDraggableNode> nodes,
        int dragIdx,
        double newElevM)
    {
        var drag = nodes[dragIdx];

        // Unlike the sewer case, road grades are signed positive when rising in the direction of
        // station.
        double? slopeIn = dragIdx <= 0
            ? (double?)null
            : (newElevM - nodes[dragIdx - 1].InvertOrGradeElevM) / Math.Max(0.1, drag.StationM - nodes[dragIdx - 1].StationM);

        double? slopeOut = dragIdx + 1 >= nodes.Count
            ? (double?)null
            : (nodes[dragIdx + 1].InvertOrGradeElevM - newElevM) / Math.Max(0.1, nodes[dragIdx + 1].StationM - drag.StationM);

        // Positive when the grade is above ground, which is shown as fill below. The feedback's
        // cover slot receives −cut, that is, ground minus grade.
        double cut = newElevM - drag.GroundElevM;
        // Takes the steeper of the two adjacent grades in percent, with a missing side counted as
        // 0. Incoming +3% and outgoing −9% give 9, which is yellow.
        double gradeChangePct = Math.Max(
            Math.Abs((slopeIn ?? 0) * 100),
            Math.Abs((slopeOut ?? 0) * 100));

        // Above 12% is red, above 8% is yellow, otherwise green.
        TrafficLightStatus status = gradeChangePct > 12 ? TrafficLightStatus.Red :
                                    gradeChangePct > 8 ? TrafficLightStatus.Yellow :
                                    TrafficLightStatus.Green;
        string label = status == TrafficLightStatus.Red ? CanvasRulerText.RoadRed :
                       status == TrafficLightStatus.Yellow ? CanvasRulerText.RoadYellow :
                       CanvasRulerText.RoadGreen;

        string incoming = slopeIn.HasValue ? CanvasRulerText.RoadIncoming(slopeIn.Value * 100) : CanvasRulerText.RoadStart;
        string outgoing = slopeOut.HasValue ? CanvasRulerText.RoadOutgoing(slopeOut.Value * 100) : CanvasRulerText.RoadEnd;
        string cutFill = cut >= 0 ? CanvasRulerText.RoadFill(cut) : CanvasRulerText.RoadCut(-cut);

        return new SewerLiveDragFeedback(
            dragIdx, drag.NodeId, newElevM,
            slopeIn, slopeOut, null, null, -cut, null, null,
            status, CanvasRulerText.RoadStatus(label, drag.NodeId, newElevM), CanvasRulerText.RoadGrades(incoming, outgoing, gradeChangePct), CanvasRulerText.RoadCutFill(cutFill));
    }
}
