/*
 * Checks a retaining-wall site in two ways. The first is a ramp-to-road junction test that
 * compares three measured values against fixed limits. The second is a ground-anchor audit that
 * treats each anchor as a straight 3D segment from its head along its azimuth and downward
 * inclination. AuditGroundAnchors tests every anchor against lot boundaries, utilities, an
 * optional slip plane and grout cover, then tests every pair on different wall segments for axis
 * clearance. AutoStaggerCornerAnchors uses the same pair test but lowers anchor heads in place, so
 * an audit run afterwards sees the moved heads. Two private helpers, 2D segment intersection and
 * 3D segment distance, carry all the spatial tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace HydroStudio
{
    public static partial class TacticalBimAlignAndClashManager
    {
        // ─── 入口斜坡交界三大衝突（C16～C18）────────────────────────────
        public sealed class RampJunctionResult
        {
            /// <summary>
            /// The three measurements are kept next to their flags, and DiagnosticSummary holds one
            /// OK or red sentence per check, always in step, grade, clearance order.
            /// </summary>
            public double ElevationStepCm { get; init; }
            public double GradeBreakPct { get; init; }
            public double ClearanceM { get; init; }
            public bool ElevationStepRedAlert { get; init; }
            public bool GradeBreakRedAlert { get; init; }
            public bool ClearanceRedAlert { get; init; }
            public string DiagnosticSummary { get; init; } = "";
        }

        /// <summary>
        /// The tests use strict &gt; and &lt;, so the limits themselves stay green: exactly 3.0 cm
        /// of step, exactly 12.0 % grade break or exactly 2.10 m clearance is not red.
        /// </summary>
        private const double RampStepLimitCm = 3.0;
        private const double RampGradeBreakLimitPct = 12.0;
        private const double RampClearanceLimitM = 2.10;

        /// <summary>
        /// 平臺出入口與道路交界：高程斷差（&gt;3 cm 紅燈）、坡度折角差（&gt;12 % 紅燈，需緩和段）、
        /// 入口梁底至交界較高路面之鉛直淨空（&lt;2.10 m 紅燈）。坡度以百分比傳入。
        /// </summary>
        public static RampJunctionResult CheckRampRoadJunction(double platformEdgeZ, double roadEdgeZ,
            double rampGradePct, double roadGradePct, double entranceBeamSoffitZ)
        {
            // Elevations are in metres, so the difference is multiplied by 100. For example, a
            // platform at 10.050 and a road at 10.010 give 4.0 cm, which is above 3 cm and turns
            // red.
            double stepCm = Math.Abs(platformEdgeZ - roadEdgeZ) * 100;
            // Grades are plain percentages, so the break is their absolute difference: a +8 % ramp
            // meeting a −5 % road gives 13 %, which is red.
            double breakPct = Math.Abs(rampGradePct - roadGradePct);
            // Clearance is measured from the beam soffit down to whichever edge is higher. A
            // soffit at 12.0 with edges at 10.0 and 9.9 gives 2.0 m, which is red. A soffit below
            // both edges gives a negative value, which is also red.
            double clear = entranceBeamSoffitZ - Math.Max(platformEdgeZ, roadEdgeZ);
            bool stepRed = stepCm > RampStepLimitCm, gradeRed = breakPct > RampGradeBreakLimitPct, clearRed = clear < RampClearanceLimitM;
            return new RampJunctionResult
            {
                ElevationStepCm = stepCm, GradeBreakPct = breakPct, ClearanceM = clear,
                ElevationStepRedAlert = stepRed, GradeBreakRedAlert = gradeRed, ClearanceRedAlert = clearRed,
                DiagnosticSummary = string.Join("；",
                    stepRed ? TacticalSceneText.RampStepRed(stepCm) : TacticalSceneText.RampStepOk(stepCm),
                    gradeRed ? TacticalSceneText.RampGradeRed(breakPct) : TacticalSceneText.RampGradeOk(breakPct),
                    clearRed ? TacticalSceneText.RampClearRed(clear) : TacticalSceneText.RampClearOk(clear))
            };
        }

        // ─── 地錨越界與對撞 ─────────────────────────────────────────────
        public enum AnchorLegalKind { Permanent, RemovableTemporary }

        /// <summary>
        /// In the audit only PrivateNeighborLot goes through the consent-based trespass rule; every
        /// other kind goes through the public right-of-way rules.
        /// </summary>
        public enum LotBoundaryKind { PrivateNeighborLot, PublicRoadOrWaterway }

        /// <summary>地錨規格：錨頭世界座標、方位角（自東起逆時針，度）、俯角、自由段與錨碇段長。</summary>
        public sealed class GroundAnchorSpec
        {
            public string Id { get; set; } = "";
            /// <summary>
            /// Pair checks in the audit and in the stagger only compare anchors whose WallSegmentId
            /// differs, so anchors sharing a segment id are never tested against each other.
            /// </summary>
            public string WallSegmentId { get; set; } = "";
            public AnchorLegalKind LegalKind { get; set; }
            /// <summary>
            /// World metres with Z up; AutoStaggerCornerAnchors rewrites this property in place.
            /// </summary>
            public (double X, double Y, double Z) HeadWorld { get; set; }
            /// <summary>
            /// Measured counterclockwise from east (+X), so 90° points along +Y.
            /// </summary>
            public double AzimuthDeg { get; set; }
            /// <summary>
            /// Positive values tilt the axis downward: 0° is horizontal and 90° is straight down.
            /// </summary>
            public double InclinationDownDeg { get; set; }
            public double FreeLengthM { get; set; }
            public double BondLengthM { get; set; }
            /// <summary>
            /// When true, the audit uses the larger drilling drift rate in the utility clearance
            /// test.
            /// </summary>
            public bool InGravelCobbleLayer { get; set; }
            /// <summary>鄰地所有權人書面同意書文號；有者越界不列民法紅燈。</summary>
            public string NeighborConsentDocNo { get; set; } = "";

            /// <summary>
            /// The full anchor axis runs from the head for this length along Direction.
            /// </summary>
            public double TotalLengthM => FreeLengthM + BondLengthM;

            public (double X, double Y, double Z) Direction
            {
                get
                {
                    // Unit vector. The horizontal part is scaled by the cosine of the inclination,
                    // and Z is negative for a downward tilt. For example, azimuth 0° with
                    // inclination 30° gives (0.866, 0, −0.5).
                    double a = AzimuthDeg * Math.PI / 180, i = InclinationDownDeg * Math.PI / 180;
                    return (Math.Cos(i) * Math.Cos(a), Math.Cos(i) * Math.Sin(a), -Math.Sin(i));
                }
            }

            /// <summary>
            /// Point at arc length s metres along the axis: s = 0 is the head and s = TotalLengthM
            /// is the tip. Values outside that range extrapolate along the same line.
            /// </summary>
            public (double X, double Y, double Z) PointAt(double s)
            {
                var d = Direction;
                return (HeadWorld.X + d.X * s, HeadWorld.Y + d.Y * s, HeadWorld.Z + d.Z * s);
            }
        }

        /// <summary>
        /// Counters count occurrences, not anchors. One anchor that crosses two boundaries or
        /// clashes with three utilities adds to the count each time, and Messages gains one line
        /// per increment.
        /// </summary>
        public sealed class AnchorAuditResult
        {
            public int CivilLawTrespassCount { get; set; }
            public int PublicRoadPermanentBanCount { get; set; }
            public int PublicRoadShallowUtilityWarnCount { get; set; }
            public int DeviationConeClashCount { get; set; }
            public int SlipEmbedWarnCount { get; set; }
            public int GroutBlowoutWarnCount { get; set; }
            public int CornerAnchorCollisionCount { get; set; }
            public List<string> Messages { get; } = new();
            /// <summary>任一紅燈（民法越界、公有路權永久錨、轉角對撞）即鎖住簽證匯出。</summary>
            public bool BlockSignoffExport => CivilLawTrespassCount + PublicRoadPermanentBanCount + CornerAnchorCollisionCount > 0;
        }

        /// <summary>
        /// Minimum distance between the axes of anchors on different wall segments, used by both
        /// the audit and the stagger.
        /// </summary>
        private const double CornerClearLimitM = 1.20;
        /// <summary>
        /// On a public boundary, a temporary anchor crossing less than this depth below the curtain
        /// top gets a shallow-utility warning.
        /// </summary>
        private const double UtilityZoneCoverM = 3.5;
        /// <summary>
        /// Minimum vertical drop from the head to the bond-zone midpoint; anything less warns of
        /// grout blowout.
        /// </summary>
        private const double GroutCoverLimitM = 4.5;
        /// <summary>
        /// Extra horizontal distance the free length must reach past the critical slip plane.
        /// </summary>
        private const double SlipBeyondM = 1.5;
        /// <summary>
        /// Drift per metre drilled, so the clearance cone radius grows linearly: for example 0.015
        /// × 20 m = 0.30 m. The rate doubles in gravel or cobble.
        /// </summary>
        private const double DeviationRateNormal = 0.015;
        private const double DeviationRateGravel = 0.03;

        /// <summary>
        /// 地錨稽核：界線幕（平面線段、幕頂高程）之越界、永久錨入公有路權、臨時錨淺覆土、
        /// 鑽孔偏斜包絡擊穿既有管線（起訖點、半徑）、自由段未穿過臨界滑動面（距牆 criticalSlipDistanceM，null 不檢）、
        /// 錨碇段淺覆土灌漿、以及不同牆段轉角地錨軸線淨距。
        /// </summary>
        public static AnchorAuditResult AuditGroundAnchors(IList<GroundAnchorSpec> anchors,
            IList<(LotBoundaryKind Kind, (double X, double Y) A, (double X, double Y) B, double CurtainTopZ)> lotBoundaries,
            IList<(string Name, (double X, double Y, double Z) A, (double X, double Y, double Z) B, double RadiusM)> utilities,
            double? criticalSlipDistanceM)
        {
            var r = new AnchorAuditResult();
            foreach (var an in anchors)
            {
                // Horizontal share of each metre of axis, used later to turn a horizontal slip
                // distance into a length along the axis.
                double horiz = Math.Cos(an.InclinationDownDeg * Math.PI / 180);
                foreach (var (kind, a, b, top) in lotBoundaries)
                {
                    // Plan intersection of the anchor's horizontal projection with the boundary line.
                    var tip = an.PointAt(an.TotalLengthM);
                    // Only the plan projection of the whole axis is tested. Anchors that stop
                    // short of a boundary line, or run parallel to it, are skipped for that
                    // boundary.
                    if (!SegmentIntersect((an.HeadWorld.X, an.HeadWorld.Y), (tip.X, tip.Y), a, b, out double u)) continue;
                    // u is the fraction along the plan projection; because the axis is straight,
                    // the same fraction applies to its 3D length.
                    double sCross = u * an.TotalLengthM;
                    var p = an.PointAt(sCross);
                    // Crossings that pass above the curtain top are not counted for this boundary.
                    if (p.Z > top) continue;
                    // Length of axis lying past the boundary: for example, a 24 m anchor crossing
                    // at u = 0.75 leaves 6 m outside.
                    double beyond = an.TotalLengthM - sCross;
                    if (kind == LotBoundaryKind.PrivateNeighborLot)
                    {
                        // Trespass needs at least 1 mm past the line and a blank consent number;
                        // any non-blank consent number clears it.
                        if (beyond >= 0.001 && string.IsNullOrWhiteSpace(an.NeighborConsentDocNo))
                        { r.CivilLawTrespassCount++; r.Messages.Add(TacticalSceneText.ClashCivilTrespass(an.Id, beyond)); }
                    }
                    else if (an.LegalKind == AnchorLegalKind.Permanent)
                    { r.PublicRoadPermanentBanCount++; r.Messages.Add(TacticalSceneText.ClashPublicRoadPermanent(an.Id)); }
                    else if (top - p.Z < UtilityZoneCoverM)
                    { r.PublicRoadShallowUtilityWarnCount++; r.Messages.Add(TacticalSceneText.ClashShallowUtility(an.Id, top - p.Z)); }
                }
                double rate = an.InGravelCobbleLayer ? DeviationRateGravel : DeviationRateNormal;
                foreach (var (name, ua, ub, radius) in utilities)
                {
                    // The first two returned values are the closest distance between the anchor
                    // axis and the utility centreline, and how far from the head along the anchor
                    // that closest point lies, in metres.
                    var (dist, s, _) = SegmentDistance(an.HeadWorld, an.PointAt(an.TotalLengthM), ua, ub);
                    // The cone grows with the distance drilled, and clear is the gap to the pipe
                    // surface. For example, dist 0.6, radius 0.2 and s = 30 m at the normal rate
                    // give clear 0.4 against cone 0.45, which clashes.
                    double cone = rate * s, clear = dist - radius;
                    if (clear < cone)
                    { r.DeviationConeClashCount++; r.Messages.Add(TacticalSceneText.ClashDeviationCone(an.Id, rate, cone, name, clear)); }
                }
                // With no slip distance supplied, this check is skipped entirely.
                if (criticalSlipDistanceM is double slip)
                {
                    // The horizontal requirement is divided by the horizontal share to get a
                    // length along the axis. For example, slip 6 m at 20° down (cos ≈ 0.94) gives
                    // (6 + 1.5) / 0.94 ≈ 7.98 m. The 1e-6 floor avoids division by zero for
                    // vertical anchors.
                    double needed = (slip + SlipBeyondM) / Math.Max(horiz, 1e-6);
                    if (an.FreeLengthM < needed)
                    { r.SlipEmbedWarnCount++; r.Messages.Add(TacticalSceneText.ClashSlipEmbed(an.Id, an.FreeLengthM, needed)); }
                }
                // Cover is the head elevation minus the elevation of the bond-zone midpoint, so it
                // measures drop from the head, not depth below the ground. For example, free 10 m
                // and bond 8 m at 15° down give 14 × sin 15° ≈ 3.62 m, which warns.
                double cover = an.HeadWorld.Z - an.PointAt(an.FreeLengthM + an.BondLengthM / 2).Z;
                if (cover < GroutCoverLimitM)
                { r.GroutBlowoutWarnCount++; r.Messages.Add(TacticalSceneText.ClashGroutBlowout(an.Id, cover)); }
            }
            // Each unordered pair is visited once (j > i), so one close pair adds exactly one
            // collision.
            for (int i = 0; i < anchors.Count; i++)
                for (int j = i + 1; j < anchors.Count; j++)
                {
                    var (a, b) = (anchors[i], anchors[j]);
                    if (a.WallSegmentId == b.WallSegmentId) continue;
                    double d = AxisDistance(a, b);
                    if (d < CornerClearLimitM)
                    { r.CornerAnchorCollisionCount++; r.Messages.Add(TacticalSceneText.ClashCornerCollision(a.WallSegmentId, a.Id, b.WallSegmentId, b.Id, d)); }
                }
            return r;
        }

        /// <summary>
        /// 轉角錯層：不同牆段軸線淨距 &lt;1.20 m 者，將後者錨頭逐次下移 <paramref name="staggerStepM"/>，
        /// 直到淨距足夠（至多 20 次）；回傳錯層排程 Markdown。錨頭座標直接改寫於傳入之規格。
        /// </summary>
        public static string AutoStaggerCornerAnchors(IList<GroundAnchorSpec> anchors, double staggerStepM)
        {
            var sb = new StringBuilder();
            sb.AppendLine("| 牆段 A | 地錨 A | 牆段 B | 地錨 B | 錯層前淨距 (m) | 下移 (m) | 錯層後淨距 (m) |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            // Pairs run in list order and the later anchor of each pair is the one lowered.
            // Because heads change in place, later pairs see heads already lowered by earlier
            // ones.
            for (int i = 0; i < anchors.Count; i++)
                for (int j = i + 1; j < anchors.Count; j++)
                {
                    var (a, b) = (anchors[i], anchors[j]);
                    if (a.WallSegmentId == b.WallSegmentId) continue;
                    double before = AxisDistance(a, b);
                    if (before >= CornerClearLimitM) continue;
                    // The starting head is kept so each step lowers from it by k × step instead of
                    // compounding previous moves.
                    var head = b.HeadWorld;
                    int k = 0;
                    // At most 20 steps. If clearance is still short, the row records the 20-step
                    // shift and the short distance after it. With a zero step the loop runs all 20
                    // times without moving the head.
                    while (AxisDistance(a, b) < CornerClearLimitM && k < 20)
                    {
                        k++;
                        b.HeadWorld = (head.X, head.Y, head.Z - staggerStepM * k);
                    }
                    // Invariant culture keeps '.' as the decimal separator in the markdown table
                    // on every locale.
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                        $"| {a.WallSegmentId} | {a.Id} | {b.WallSegmentId} | {b.Id} | {before:F2} | {staggerStepM * k:F2} | {AxisDistance(a, b):F2} |"));
                }
            return sb.ToString();
        }

        public sealed class ZeroTrespassAlternative
        {
            public string Name { get; init; } = "";
            public string Spec { get; init; } = "";
            public string Note { get; init; } = "";
            public int Quantity { get; init; }
        }

        /// <summary>
        /// 免越界替代方案（P4）：扶壁式 RC 牆、雙排懸臂抗滑排樁、坑內型鋼內撐；依擋土高度、牆段長度與地表超載估尺寸與數量。
        /// </summary>
        public static List<ZeroTrespassAlternative> CompareZeroTrespassAlternatives(double retainedHeightM, double wallLengthM, double surchargeKpa)
        {
            // Surcharge counts as an equivalent soil height at 18 kN/m³.
            double h = retainedHeightM + Math.Max(0, surchargeKpa) / 18.0;
            // The surcharge is turned into extra soil height at 18 kN/m³. For example, 5 m
            // retained plus 36 kPa gives h = 7 and a base width of 4.2 m.
            double baseWidth = 0.6 * h;
            // Pile diameter moves from 1.0 to 1.2 m only when h is above 6 m.
            double d = h > 6 ? 1.2 : 1.0;
            // With h = 7 and d = 1.2 this gives 15.4 m piles and 3.0 m row spacing.
            double pileLen = 2.2 * h;
            double rowSpacing = 2.5 * d;
            // Brace tiers use only the retained height, not the surcharge: one tier per started 3
            // m, with a minimum of one. For example, 7 m gives 3 tiers.
            int tiers = Math.Max(1, (int)Math.Ceiling(retainedHeightM / 3.0));
            // For a 20 m wall with d = 1.2 and 3 tiers: counterforts ceil(20/3.5) + 1 = 7; piles 2
            // × (ceil(20/1.8) + 1) = 26 over two rows; braces 3 × (ceil(20/5) + 1) = 15.
            return new List<ZeroTrespassAlternative>
            {
                new() { Name = TacticalSceneText.AltCounterfortName, Spec = TacticalSceneText.AltCounterfortSpec(baseWidth),
                        Note = TacticalSceneText.AltCounterfortNote, Quantity = (int)Math.Ceiling(wallLengthM / 3.5) + 1 },
                new() { Name = TacticalSceneText.AltPilesName, Spec = TacticalSceneText.AltPilesSpec(d, pileLen, rowSpacing),
                        Note = TacticalSceneText.AltPilesNote, Quantity = 2 * ((int)Math.Ceiling(wallLengthM / (1.5 * d)) + 1) },
                new() { Name = TacticalSceneText.AltBraceName, Spec = TacticalSceneText.AltBraceSpec(tiers),
                        Note = TacticalSceneText.AltBraceNote, Quantity = tiers * ((int)Math.Ceiling(wallLengthM / 5.0) + 1) }
            };
        }

        /// <summary>
        /// Shortest distance between the two complete anchor axes, head to tip.
        /// </summary>
        private static double AxisDistance(GroundAnchorSpec a, GroundAnchorSpec b)
            => SegmentDistance(a.HeadWorld, a.PointAt(a.TotalLengthM), b.HeadWorld, b.PointAt(b.TotalLengthM)).Dist;

        /// <summary>2D 線段交點；u 為第一線段之參數（0～1）。</summary>
        private static bool SegmentIntersect((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) q1, (double X, double Y) q2, out double u)
        {
            // Parametric form p1 + u·r against q1 + v·s, where den is the 2D cross product r × s.
            double rx = p2.X - p1.X, ry = p2.Y - p1.Y, sx = q2.X - q1.X, sy = q2.Y - q1.Y;
            double den = rx * sy - ry * sx;
            u = 0;
            // Parallel or collinear segments, including zero-length ones, report no intersection
            // and leave u = 0.
            if (Math.Abs(den) < 1e-12) return false;
            double qpx = q1.X - p1.X, qpy = q1.Y - p1.Y;
            u = (qpx * sy - qpy * sx) / den;
            double v = (qpx * ry - qpy * rx) / den;
            // Both parameters must lie in [0, 1] inclusive, so touching at an endpoint counts as
            // an intersection.
            return u >= 0 && u <= 1 && v >= 0 && v <= 1;
        }

        /// <summary>兩 3D 線段最短距離；S 為自第一線段起點沿線之距離。</summary>
        private static (double Dist, double S, double T) SegmentDistance((double X, double Y, double Z) p1, (double X, double Y, double Z) p2,
            (double X, double Y, double Z) q1, (double X, double Y, double Z) q2)
        {
            // d1 and d2 are the segment directions and r is the offset between their starts. The s
            // and t found below are 0–1 fractions along each segment.
            double[] d1 = { p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z }, d2 = { q2.X - q1.X, q2.Y - q1.Y, q2.Z - q1.Z }, r = { p1.X - q1.X, p1.Y - q1.Y, p1.Z - q1.Z };
            static double Dot(double[] x, double[] y) => x[0] * y[0] + x[1] * y[1] + x[2] * y[2];
            double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r), c = Dot(d1, r), b = Dot(d1, d2);
            double s, t;
            // Both segments are points, so the distance is between the two start points.
            if (a <= 1e-12 && e <= 1e-12) { s = t = 0; }
            else if (a <= 1e-12) { s = 0; t = Math.Clamp(f / e, 0, 1); }
            else if (e <= 1e-12) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                double den = a * e - b * b;
                // For nearly parallel segments (den ≈ 0), s is fixed at 0 and t follows from it.
                s = den > 1e-12 ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                // t is the closest point on the second segment to the chosen point on the first.
                // If it falls outside [0, 1] it is clamped, and s is recomputed against that
                // endpoint.
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
            double dx = r[0] + d1[0] * s - d2[0] * t, dy = r[1] + d1[1] * s - d2[1] * t, dz = r[2] + d1[2] * s - d2[2] * t;
            // S is returned in metres (the fraction s times the first segment's length), which is
            // how the audit uses it for the cone; T stays a 0–1 fraction.
            return (Math.Sqrt(dx * dx + dy * dy + dz * dz), s * Math.Sqrt(a), t);
        }
    }
}
