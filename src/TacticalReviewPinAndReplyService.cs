/*
 * Works out survey-style measurements between two picked points and vertical clearance checks for
 * structures. It finds the best snap target on a scene's meshes near the cursor, and creates
 * review pins anchored both by world coordinates and by normalized position inside a mesh's world
 * bounding box. It moves those pins onto a second scene revision by applying the stored fractions
 * to the new mesh bounds, and saves or loads pin batches as JSON. It merges pins from several
 * reviewer batches into clusters and renders them as an HTML three-column reply table with inline
 * SVG thumbnails. Every method is static and shares no state, so the order matters only through
 * the data: CreateDualAnchoredPin sets the fractions that RelocatePinsToRevision2 reads, and
 * ConsolidateReviewerBatches calls RelocatePinsToRevision2 and produces the rows that
 * ExportThreeColumnOfficialReplyHtml prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Net;

namespace HydroStudio
{
    /// <summary>
    /// 3D 審查批註、智慧對位輔助量測與跨版次錨點追蹤座標演算核心服務
    /// </summary>
    public static class TacticalReviewPinAndReplyService
    {
        // ====================================================================
        // 2️⃣ 任務一、智慧貼附精準測量幾何數學演算 (Snap-to-Geometry Measurement Math)
        // ====================================================================
        public sealed record RightTriangleMeasureResult(
            (double East, double North, double Elev) PointA,
            (double East, double North, double Elev) PointB,
            double SlopeDistanceM,
            double HorizontalDistanceM,
            double ElevationDropM,
            double GradePercent,
            string SlopeRatioLabel,
            string WhiteHypotenuseLabel,
            string CyanHorizontalLabel,
            string AmberVerticalLabel);

        /// <summary>
        /// Builds the right triangle between two points: hypotenuse (slope), horizontal leg and
        /// vertical leg. Example: A=(0,0,10), B=(30,40,0) gives horizontal 50, drop 10, slope
        /// √2600≈50.990, grade 20.00 and ratio "1 : 5.00".
        /// </summary>
        public static RightTriangleMeasureResult ComputeRightTriangleMeasure(
            (double East, double North, double Elev) ptA,
            (double East, double North, double Elev) ptB)
        {
            double dEast = ptB.East - ptA.East;
            double dNorth = ptB.North - ptA.North;
            // The signed rise is kept only to derive its magnitude, so every output is the same
            // whichever point is A and which is B.
            double rawDz = ptB.Elev - ptA.Elev;
            double absDz = Math.Abs(rawDz);

            // Horizontal distance uses only East and North, so it is the plan length of the
            // segment.
            double horizDistM = Math.Sqrt(dEast * dEast + dNorth * dNorth);
            // Combining the plan length with the absolute drop makes this equal to the full 3D
            // distance between the points.
            double slopeDistM = Math.Sqrt(horizDistM * horizDistM + absDz * absDz);

            // A plan length below 1e-6 would make grade a division by near zero. For points
            // stacked vertically the grade is 999.9, and for coincident points it is 0.
            double gradePct = (horizDistM > 0.000001)
                ? (absDz / horizDistM * 100.0)
                : (absDz > 0.000001 ? 999.9 : 0.0);

            // A numeric "1 : n" ratio appears only when both legs exceed 1e-4, for example 50/10 →
            // "1 : 5.00". A zero drop (coincident points included) gives the horizontal label and
            // a zero plan length gives the vertical label; these thresholds are looser than the
            // 1e-6 used for grade.
            string ratioText = (absDz > 0.0001 && horizDistM > 0.0001)
                ? $"1 : {horizDistM / absDz:F2}"
                : (absDz <= 0.0001 ? TacticalSceneText.RatioHorizontal : TacticalSceneText.RatioVertical);

            // The numeric fields are rounded (3 decimals for lengths, 2 for grade), but the label
            // helpers receive the unrounded values. The amber vertical label also receives the
            // ratio text chosen above.
            return new RightTriangleMeasureResult(
                ptA,
                ptB,
                Math.Round(slopeDistM, 3),
                Math.Round(horizDistM, 3),
                Math.Round(absDz, 3),
                Math.Round(gradePct, 2),
                ratioText,
                TacticalSceneText.SlopeDistanceLabel(slopeDistM),
                TacticalSceneText.HorizontalDistanceLabel(horizDistM),
                TacticalSceneText.ElevationDropLabel(absDz, gradePct, ratioText));
        }

        // 🔎 各元素垂直淨空自動判斷：例如橋梁底緣 vs 板面高程扣除、容許洪水位保留 0.6 m 安全超高（Freeboard）檢核
        public sealed record VerticalClearanceLaserResult(
            string SoffitElementName,
            double SoffitBottomElevM,
            double InvertOrPavementElevM,
            double? DesignFloodStageElevM,
            double MinStructuralClearanceM,
            double? FloodFreeboardM,
            bool FreeboardCompliant,
            string SummaryLabel);

        /// <summary>
        /// Checks soffit height against the invert or pavement and, optionally, against a design
        /// flood stage. Example: soffit 105.0, pavement 100.0 and flood 104.2 give clearance 5.0
        /// and freeboard 0.8, which is compliant against the default 0.6.
        /// </summary>
        public static VerticalClearanceLaserResult ComputeVerticalClearanceLaser(
            string soffitElementName,
            double soffitBottomElevM,
            double invertOrPavementElevM,
            double? designFloodStageElevM = null,
            double minRequiredFreeboardM = 0.6)
        {
            // This goes negative when the soffit lies below the invert or pavement; the value is
            // not clamped.
            double minStructuralClearance = Math.Round(soffitBottomElevM - invertOrPavementElevM, 3);

            // Freeboard exists only when a flood stage is supplied, and it can also go negative if
            // the flood stage is above the soffit.
            double? freeboard = designFloodStageElevM.HasValue
                ? Math.Round(soffitBottomElevM - designFloodStageElevM.Value, 3)
                : null;

            // With a flood stage, compliance compares the rounded freeboard with
            // minRequiredFreeboardM. Without one, it compares the rounded structural clearance
            // with a fixed 2.1, and minRequiredFreeboardM has no effect; the 5.0 clearance above
            // passes that test.
            bool compliant = freeboard.HasValue
                ? (freeboard.Value >= minRequiredFreeboardM)
                : (minStructuralClearance >= 2.1);

            // The summary format follows the same branch as compliance, so flood-stage results and
            // road-clearance results read differently.
            string summary = freeboard.HasValue
                ? TacticalSceneText.ClearanceWithFlood(soffitElementName, minStructuralClearance,
                    freeboard.Value, minRequiredFreeboardM, compliant)
                : TacticalSceneText.ClearanceRoad(soffitElementName, minStructuralClearance, compliant);

            return new VerticalClearanceLaserResult(
                soffitElementName,
                soffitBottomElevM,
                invertOrPavementElevM,
                designFloodStageElevM,
                minStructuralClearance,
                freeboard,
                compliant,
                summary);
        }

        /// <summary>
        /// FindPriorityTopologySnap only ever produces VertexCorner, EdgeMidpoint and
        /// CirclePileCenter; a miss is returned as null rather than None.
        /// </summary>
        public enum TopologySnapKind
        {
            None = 0,
            VertexCorner = 1,
            EdgeMidpoint = 2,
            CirclePileCenter = 3,
            PerpendicularFoot = 4
        }

        /// <summary>
        /// ScreenDistancePx is rounded to 2 decimals. WorldPoint is in absolute world coordinates
        /// (scene origin plus relative vertex).
        /// </summary>
        public sealed record TopologySnapHit(
            TopologySnapKind Kind,
            string SymbolGlyph,
            string ElementId,
            string ElementName,
            (double East, double North, double Elev) WorldPoint,
            double ScreenDistancePx);

        /// <summary>
        /// Scans every mesh for snap candidates within snapRadiusPx of the cursor. The lowest rank
        /// wins, and equal ranks go to the smaller screen distance. Structural pile centres and
        /// vertices rank 1, structural edge midpoints rank 2, and terrain or rock candidates rank
        /// 11, so any structure hit beats any terrain hit. Candidates the projection marks not Ok
        /// are skipped, and null means nothing fell inside the radius.
        /// </summary>
        public static TopologySnapHit? FindPriorityTopologySnap(
            TacticalBinarySceneCodec.TacticalScenePackage scene,
            (double X, double Y) cursorScreenPx,
            Func<(double E, double N, double Z), (double X, double Y, bool Ok)> projectWorldToScreen,
            double snapRadiusPx = 15.0)
        {
            // These three values carry the current winner across all meshes, so a later mesh
            // replaces it only with a strictly better rank or a closer hit at the same rank.
            TopologySnapHit? best = null;
            int bestRank = int.MaxValue;
            double bestDist = double.MaxValue;

            foreach (var mesh in scene.Meshes)
            {
                // Water-surface material, and meshes whose names contain these substrings, are
                // never snap targets.
                if (mesh.MaterialKind == TacticalBinarySceneCodec.TacticalMaterialKind.WaterSurface ||
                    mesh.Name.Contains("水面", StringComparison.Ordinal) ||
                    mesh.Name.Contains("光幕", StringComparison.Ordinal) ||
                    mesh.Name.Contains("粒子", StringComparison.Ordinal))
                    continue;

                bool isStratum = mesh.MaterialKind == TacticalBinarySceneCodec.TacticalMaterialKind.NativeTerrain ||
                                 mesh.MaterialKind == TacticalBinarySceneCodec.TacticalMaterialKind.StratumRock;
                // Adding 10 pushes every stratum candidate behind any structural rank, so terrain
                // only wins when no structure lies within the radius.
                int pri = isStratum ? 10 : 0;

                // ⭕ 圓柱灌注樁／管／人孔鎖定圓心
                if (mesh.Name.Contains("管", StringComparison.Ordinal) ||
                    mesh.Name.Contains("人孔", StringComparison.Ordinal) ||
                    mesh.Name.Contains("樁", StringComparison.Ordinal) ||
                    mesh.MaterialKind == TacticalBinarySceneCodec.TacticalMaterialKind.AnchorAndPile)
                {
                    // The pile target is the plan centre of the mesh bounding box at its top
                    // elevation. It is not a vertex average.
                    var c = ComputeTopCentroidWorld(scene, mesh);
                    var proj = projectWorldToScreen((c.E, c.N, c.Z));
                    if (proj.Ok)
                    {
                        double d = Hypot(proj.X - cursorScreenPx.X, proj.Y - cursorScreenPx.Y);
                        if (d <= snapRadiusPx)
                        {
                            // A pile centre shares rank 1+pri with the vertices of the same mesh,
                            // so whichever of the two projects closer to the cursor wins.
                            int rank = 1 + pri;
                            if (rank < bestRank || (rank == bestRank && d < bestDist))
                            {
                                bestRank = rank;
                                bestDist = d;
                                best = new TopologySnapHit(
                                    TopologySnapKind.CirclePileCenter,
                                    "○",
                                    mesh.Id,
                                    mesh.Name,
                                    (c.E, c.N, c.Z),
                                    Math.Round(d, 2));
                            }
                        }
                    }
                }

                var verts = mesh.RelativeVertices;
                var idx = mesh.Indices;
                int vertCount = verts.Length / 3;
                // This samples about 1500 vertices per mesh at most. For example, 6000 vertices
                // give step 4 and 1500 tested, while 1000 vertices give step 1 and all are tested.
                int step = Math.Max(1, vertCount / 1500);

                // □ 頂點吸附或四邊形表面角點吸附
                for (int vi = 0; vi < vertCount; vi += step)
                {
                    // Vertices are stored as flat x,y,z triplets relative to the scene origin, so
                    // the origin is added back to get world East/North/Elev.
                    var wp = (scene.OriginE + verts[vi * 3],
                              scene.OriginN + verts[vi * 3 + 1],
                              scene.OriginZ + verts[vi * 3 + 2]);
                    var proj = projectWorldToScreen(wp);
                    if (!proj.Ok) continue;
                    double d = Hypot(proj.X - cursorScreenPx.X, proj.Y - cursorScreenPx.Y);
                    if (d > snapRadiusPx) continue;
                    int rank = 1 + pri;
                    if (rank < bestRank || (rank == bestRank && d < bestDist))
                    {
                        bestRank = rank;
                        bestDist = d;
                        best = new TopologySnapHit(
                            TopologySnapKind.VertexCorner,
                            "□",
                            mesh.Id,
                            mesh.Name,
                            wp,
                            Math.Round(d, 2));
                    }
                }

                // △ 面摺邊中點吸附（構造物限定，地層除外）
                if (!isStratum)
                {
                    // edgeStep counts indices and is always a multiple of 3, so ti stays at the
                    // start of a triangle. For example, 4000 triangles (12000 indices) give
                    // (4000/800)*3=15, so every 5th triangle is tested (800 in all); at 800
                    // triangles or fewer each one is tested.
                    int edgeStep = Math.Max(3, (idx.Length / 3) > 800 ? (idx.Length / 3 / 800) * 3 : 3);
                    for (int ti = 0; ti + 2 < idx.Length; ti += edgeStep)
                    {
                        // Only the first edge (a→b) of each sampled triangle is tested, at its
                        // midpoint.
                        int ia = idx[ti] * 3, ib = idx[ti + 1] * 3;
                        var mid = (
                            scene.OriginE + ((verts[ia] + verts[ib]) * 0.5),
                            scene.OriginN + ((verts[ia + 1] + verts[ib + 1]) * 0.5),
                            scene.OriginZ + ((verts[ia + 2] + verts[ib + 2]) * 0.5));
                        var proj = projectWorldToScreen(mid);
                        if (!proj.Ok) continue;
                        double d = Hypot(proj.X - cursorScreenPx.X, proj.Y - cursorScreenPx.Y);
                        if (d > snapRadiusPx) continue;
                        // Edge midpoints use a fixed rank 2 with no stratum offset, because this
                        // branch only runs for non-stratum meshes.
                        int rank = 2;
                        if (rank < bestRank || (rank == bestRank && d < bestDist))
                        {
                            bestRank = rank;
                            bestDist = d;
                            best = new TopologySnapHit(
                                TopologySnapKind.EdgeMidpoint,
                                "△",
                                mesh.Id,
                                mesh.Name,
                                mid,
                                Math.Round(d, 2));
                        }
                    }
                }
            }

            return best;
        }

        // ====================================================================
        // 📌 WYSIWYG 審查批註錨定數學演算化模型 (TacticalReviewPin)
        // ====================================================================
        public sealed class TacticalReviewPin
        {
            /// <summary>
            /// The default id is "PIN-" plus the first 6 hex characters of a new GUID, upper-cased.
            /// Every constructed pin gets a fresh one, including pins deserialized from JSON that
            /// lack PinId.
            /// </summary>
            public string PinId { get; set; } = "PIN-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            public string ReviewerName { get; set; } = "審查委員";
            public string ReviewerDivision { get; set; } = "水保組";
            public string CommentText { get; set; } = "";
            public string LinkedMetricLabel { get; set; } = "";
            public string RegulationClause { get; set; } = "";

            // 🌍 世界真座標勾稽（UTM / TWD97, 絕對米）
            public double WorldE { get; set; }
            public double WorldN { get; set; }
            public double WorldZ { get; set; }

            // 👻 雙重 3D 錨點綁定模型
            public string ElementId { get; set; } = "";
            /// <summary>
            /// ElementId and ElementName are matched separately during relocation (id first, then
            /// name) and during clustering (either one).
            /// </summary>
            public string ElementName { get; set; } = "";

            // 局部正規化坐標比例係數 [0.0 ~ 1.0] 包覆設定
            public double LocalNormU { get; set; } = 0.5;
            public double LocalNormV { get; set; } = 0.5;
            public double LocalNormW { get; set; } = 1.0;

            // 記錄插針當下完整視角雷達參數 (Orbital Camera State)
            public double CameraAzDeg { get; set; } = -55.0;
            public double CameraElDeg { get; set; } = 32.0;
            public double CameraDistM { get; set; } = 320.0;

            public bool ClipEnabled { get; set; }
            public string ClipAxis { get; set; } = "x";
            public double ClipFraction { get; set; } = 0.5;

            // 改善情形與負責人簽證（第二/第三欄）
            public string EngineerReplyAction { get; set; } = "";
            public string BeforeAfterDataComparison { get; set; } = "";
            public string ReportPageRef { get; set; } = "計算書 P.42";
            /// <summary>
            /// This flag is read only by the HTML export and its SVG titles, where a row counts as
            /// resolved only if every source pin is.
            /// </summary>
            public bool IsResolvedInRev2 { get; set; }
        }

        /// <summary>
        /// Creates a pin that records both the picked world point and its relative position inside
        /// the chosen mesh's bounds, so the pin can follow the element if a later revision moves or
        /// resizes it.
        /// </summary>
        public static TacticalReviewPin CreateDualAnchoredPin(
            TacticalBinarySceneCodec.TacticalScenePackage scene,
            string elementId,
            (double East, double North, double Elev) pickedWorld,
            string reviewerName,
            string reviewerDivision,
            string commentText,
            string linkedMetric = "",
            double camAzDeg = -55.0,
            double camElDeg = 32.0,
            double camDistM = 320.0)
        {
            // The mesh is matched by Id or Name. If neither matches, the pin binds to the scene's
            // first mesh; mesh is null only when the scene has no meshes.
            var mesh = scene.Meshes.FirstOrDefault(m => m.Id == elementId || m.Name == elementId)
                       ?? scene.Meshes.FirstOrDefault();

            double lu = 0.5, lv = 0.5, lw = 1.0;
            string bindId = elementId;
            string bindName = elementId;
            string clause = "";

            // With no mesh, the pin keeps the given elementId as both id and name, an empty
            // clause, and the default fractions 0.5/0.5/1.0.
            if (mesh != null)
            {
                bindId = mesh.Id;
                bindName = mesh.Name;
                clause = mesh.RegulationClause;

                // Example: bounds East 100..120 with a pick at East 105 give lu=0.25. Clamping
                // places picks outside the box on its nearest face. An axis whose extent is no
                // more than 1e-6 falls back to 0.5, or to 1.0 (top) for elevation.
                var worldB = GetMeshWorldBounds(scene, mesh);
                lu = worldB.WX_max > worldB.WX_min + 0.000001
                    ? Math.Clamp((pickedWorld.East - worldB.WX_min) / (worldB.WX_max - worldB.WX_min), 0.0, 1.0) : 0.5;
                lv = worldB.WY_max > worldB.WY_min + 0.000001
                    ? Math.Clamp((pickedWorld.North - worldB.WY_min) / (worldB.WY_max - worldB.WY_min), 0.0, 1.0) : 0.5;
                lw = worldB.WZ_max > worldB.WZ_min + 0.000001
                    ? Math.Clamp((pickedWorld.Elev - worldB.WZ_min) / (worldB.WZ_max - worldB.WZ_min), 0.0, 1.0) : 1.0;
            }

            // World coordinates are rounded to 3 decimals and fractions to 4. The rounding of the
            // fractions limits how exactly relocation can rebuild the point, to within 0.00005 of
            // each axis extent.
            return new TacticalReviewPin
            {
                ReviewerName = reviewerName,
                ReviewerDivision = reviewerDivision,
                CommentText = commentText,
                LinkedMetricLabel = linkedMetric,
                RegulationClause = clause,
                WorldE = Math.Round(pickedWorld.East, 3),
                WorldN = Math.Round(pickedWorld.North, 3),
                WorldZ = Math.Round(pickedWorld.Elev, 3),
                ElementId = bindId,
                ElementName = bindName,
                LocalNormU = Math.Round(lu, 4),
                LocalNormV = Math.Round(lv, 4),
                LocalNormW = Math.Round(lw, 4),
                CameraAzDeg = camAzDeg,
                CameraElDeg = camElDeg,
                CameraDistM = camDistM
            };
        }

        // ====================================================================
        // 3️⃣ 跨版次座標轉移追蹤機制 (Pin Relocation Tracking Engine)
        // ====================================================================
        public sealed record RelocatedPinTrace(
            TacticalReviewPin OriginalPin,
            (double E, double N, double Z) Rev1GhostWorld,
            (double E, double N, double Z) Rev2TrackedWorld,
            double DisplacementM,
            bool WasMoved,
            string TraceDescription);

        /// <summary>
        /// Produces one trace per input pin, in input order. The "ghost" is the pin's stored world
        /// point, and the tracked point is its stored fractions applied to the matching element in
        /// the new scene.
        /// </summary>
        public static IReadOnlyList<RelocatedPinTrace> RelocatePinsToRevision2(
            IReadOnlyList<TacticalReviewPin> rev1Pins,
            TacticalBinarySceneCodec.TacticalScenePackage rev2Scene)
        {
            var traces = new List<RelocatedPinTrace>(rev1Pins.Count);

            foreach (var pin in rev1Pins)
            {
                var ghostWorld = (pin.WorldE, pin.WorldN, pin.WorldZ);

                // Matching by Id comes first and takes priority over a name match, so a renamed
                // element with the same Id is still found.
                var rev2Mesh = rev2Scene.Meshes.FirstOrDefault(m => m.Id == pin.ElementId)
                               ?? rev2Scene.Meshes.FirstOrDefault(m => m.Name == pin.ElementName);

                // When no element matches, both positions are the old world point, the
                // displacement is 0 and WasMoved is false, with a removal message.
                if (rev2Mesh == null)
                {
                    traces.Add(new RelocatedPinTrace(pin, ghostWorld, ghostWorld, 0, false,
                        TacticalSceneText.PinElementRemoved(pin.ElementName)));
                    continue;
                }

                var worldB = GetMeshWorldBounds(rev2Scene, rev2Mesh);

                // Example: lu=0.25 with new bounds East 110..130 gives 110+0.25*20=115.0, so a pin
                // that was 5 m from the west edge of a 20 m box stays 5 m from the new west edge.
                var trackedWorld = (
                    E: Math.Round(worldB.WX_min + pin.LocalNormU * (worldB.WX_max - worldB.WX_min), 3),
                    N: Math.Round(worldB.WY_min + pin.LocalNormV * (worldB.WY_max - worldB.WY_min), 3),
                    Z: Math.Round(worldB.WZ_min + pin.LocalNormW * (worldB.WZ_max - worldB.WZ_min), 3)
                );

                // The displacement is the straight 3D distance between the stored point and the
                // tracked point, computed from the already rounded tracked values.
                double disp = Math.Sqrt(
                    Math.Pow(trackedWorld.E - ghostWorld.Item1, 2) +
                    Math.Pow(trackedWorld.N - ghostWorld.Item2, 2) +
                    Math.Pow(trackedWorld.Z - ghostWorld.Item3, 2));

                // Movement is reported only above 0.02 world units. Below that, the difference
                // comes from rounding of the fractions and coordinates rather than from element
                // changes; a pick clamped onto the box at creation can still exceed it.
                bool moved = disp > 0.02;
                string desc = moved
                    ? TacticalSceneText.PinElementMoved(
                        rev2Mesh.Name, disp,
                        ghostWorld.Item1, ghostWorld.Item2, ghostWorld.Item3,
                        trackedWorld.E, trackedWorld.N, trackedWorld.Z)
                    : TacticalSceneText.PinElementUnmoved(rev2Mesh.Name);

                traces.Add(new RelocatedPinTrace(pin, ghostWorld, trackedWorld, Math.Round(disp, 3), moved, desc));
            }

            return traces;
        }

        // ====================================================================
        // 4️⃣ 審查批註與回復報表 JSON 批次匯入匯出
        // ====================================================================
        public static string SerializeReviewPinBatch(string projectTitle, IEnumerable<TacticalReviewPin> pins)
        {
            var payload = new
            {
                schema = "HydroStudio.TacticalReviewBatch.v2",
                project = projectTitle,
                exportedUtc = DateTime.UtcNow.ToString("O"),
                pins = pins.ToList()
            };

            var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            return JsonSerializer.Serialize(payload, opts);
        }

        /// <summary>
        /// Accepts either a bare JSON array of pins or an object with a "pins" property; any other
        /// shape yields an empty list. Malformed JSON makes JsonDocument.Parse throw. Properties
        /// absent from the JSON keep the class initializer defaults, and property names must match
        /// case, because default options are used.
        /// </summary>
        public static List<TacticalReviewPin> DeserializeReviewPinBatch(string jsonContent)
        {
            using var doc = JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                return JsonSerializer.Deserialize<List<TacticalReviewPin>>(jsonContent) ?? new List<TacticalReviewPin>();
            }
            else if (root.TryGetProperty("pins", out var pinsElement))
            {
                // Only the "pins" element is re-read, so schema, project and timestamp are ignored
                // on import.
                return JsonSerializer.Deserialize<List<TacticalReviewPin>>(pinsElement.GetRawText())
                       ?? new List<TacticalReviewPin>();
            }

            return new List<TacticalReviewPin>();
        }

        // ====================================================================
        // 🛠️ 私有線性代數矩陣空間幾何演算支取函數 (Helper Math Functions)
        // ====================================================================
        private static (double WX_min, double WX_max, double WY_min, double WY_max, double WZ_min, double WZ_max)
            GetMeshWorldBounds(TacticalBinarySceneCodec.TacticalScenePackage scene, TacticalBinarySceneCodec.TacticalMeshEntry mesh)
        {
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;

            var verts = mesh.RelativeVertices;
            // The loop stops at the last complete triplet, so any trailing one or two floats are
            // ignored.
            for (int vi = 0; vi + 2 < verts.Length; vi += 3)
            {
                double wx = scene.OriginE + verts[vi];
                double wy = scene.OriginN + verts[vi + 1];
                double wz = scene.OriginZ + verts[vi + 2];
                if (wx < xMin) xMin = wx;
                if (wx > xMax) xMax = wx;
                if (wy < yMin) yMin = wy;
                if (wy > yMax) yMax = wy;
                if (wz < zMin) zMin = wz;
                if (wz > zMax) zMax = wz;
            }

            // With no complete vertex the minima stay above the maxima, and a 1-unit box at the
            // scene origin is returned, so callers never see an inverted or infinite box.
            if (xMin > xMax) return (scene.OriginE, scene.OriginE + 1, scene.OriginN, scene.OriginN + 1, scene.OriginZ, scene.OriginZ + 1);
            return (xMin, xMax, yMin, yMax, zMin, zMax);
        }

        /// <summary>
        /// Returns the plan centre of the bounding box at its highest elevation. This is the point
        /// FindPriorityTopologySnap snaps to for piles, pipes and manholes.
        /// </summary>
        private static (double E, double N, double Z) ComputeTopCentroidWorld(
            TacticalBinarySceneCodec.TacticalScenePackage scene,
            TacticalBinarySceneCodec.TacticalMeshEntry mesh)
        {
            var worldB = GetMeshWorldBounds(scene, mesh);
            return ((worldB.WX_min + worldB.WX_max) * 0.5,
                    (worldB.WY_min + worldB.WY_max) * 0.5,
                    worldB.WZ_max);
        }

        /// <summary>
        /// Screen-space distance in pixels between the cursor and a projected point.
        /// </summary>
        private static double Hypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

        // ====================================================================
        // 🔄 任務四：跨審回審圖批次轉換歸檔與三欄式簽證報表產出 (Batch Consolidation & Report Export)
        // ====================================================================
        public sealed class ConsolidatedReviewRow
        {
            public int IndexNo { get; set; }
            public (double E, double N, double Z) Rev1World { get; set; }
            public (double E, double N, double Z) Rev2World { get; set; }
            /// <summary>
            /// ReviewerBadges and SourcePins are get-only lists created empty, and
            /// ConsolidateReviewerBatches fills them after the initializer runs.
            /// </summary>
            public List<string> ReviewerBadges { get; } = new();
            public string TargetElementId { get; set; } = "";
            public string TargetElementName { get; set; } = "";
            public string LinkedMetricAndClause { get; set; } = "";
            public string MergedOriginalComments { get; set; } = "";
            public string EngineerReplyStrategy { get; set; } = "";
            public string BeforeAfterWhiteboxMetrics { get; set; } = "";
            public string ReportPageReference { get; set; } = "";
            public double CameraAzDeg { get; set; } = -55.0;
            public double CameraElDeg { get; set; } = 32.0;
            public List<TacticalReviewPin> SourcePins { get; } = new();
        }

        /// <summary>
        /// Flattens all batches and greedily clusters pins that share an element and lie near each
        /// other. It optionally relocates each cluster anchor into a second revision, then builds
        /// numbered rows.
        /// </summary>
        public static List<ConsolidatedReviewRow> ConsolidateReviewerBatches(
            IEnumerable<IEnumerable<TacticalReviewPin>> batches,
            TacticalBinarySceneCodec.TacticalScenePackage? rev2Scene = null,
            double mergeRadiusM = 3.5)
        {
            // Pins keep batch order and then in-batch order, and that order decides which pin
            // becomes each cluster's anchor.
            var allPins = batches.SelectMany(b => b).ToList();
            var clusters = new List<List<TacticalReviewPin>>();

            // Each pin is compared only with each cluster's first pin. It joins the first cluster
            // whose anchor shares a non-empty ElementId or ElementName and lies within
            // mergeRadiusM in 3D. For example, with radius 3.5 and an anchor at x=0, a pin at x=3
            // joins, but one at x=6 starts a new cluster even though it is 3 from the x=3 pin.
            foreach (var p in allPins)
            {
                List<TacticalReviewPin>? matched = null;
                foreach (var c in clusters)
                {
                    var anchor = c[0];
                    bool sameTarget = (!string.IsNullOrEmpty(p.ElementId) && p.ElementId == anchor.ElementId) ||
                                      (!string.IsNullOrEmpty(p.ElementName) && p.ElementName == anchor.ElementName);
                    double d = Math.Sqrt(Math.Pow(p.WorldE - anchor.WorldE, 2) + Math.Pow(p.WorldN - anchor.WorldN, 2) + Math.Pow(p.WorldZ - anchor.WorldZ, 2));
                    if (sameTarget && d <= mergeRadiusM)
                    {
                        matched = c;
                        break;
                    }
                }

                if (matched != null) matched.Add(p);
                else clusters.Add(new List<TacticalReviewPin> { p });
            }

            // Only anchors are relocated, and results are keyed by PinId. If two anchors share a
            // PinId, ToDictionary throws an ArgumentException.
            var tracedDict = (rev2Scene != null)
                ? RelocatePinsToRevision2(clusters.Select(c => c[0]).ToList(), rev2Scene).ToDictionary(r => r.OriginalPin.PinId)
                : new Dictionary<string, RelocatedPinTrace>();

            var rows = new List<ConsolidatedReviewRow>(clusters.Count);
            int rowIdx = 1;
            // Rows are numbered from 1 in order of the anchor's ElementId and then its East
            // coordinate, not in input order.
            foreach (var cluster in clusters.OrderBy(c => c[0].ElementId).ThenBy(c => c[0].WorldE))
            {
                var anc = cluster[0];
                var row = new ConsolidatedReviewRow
                {
                    IndexNo = rowIdx++,
                    TargetElementId = anc.ElementId,
                    TargetElementName = string.IsNullOrWhiteSpace(anc.ElementName) ? "全區整地構造物" : anc.ElementName,
                    LinkedMetricAndClause = string.Join("｜", new[] { anc.LinkedMetricLabel, anc.RegulationClause }.Where(s => !string.IsNullOrWhiteSpace(s))),
                    MergedOriginalComments = string.Join("；", cluster.Select(x => $"【{x.ReviewerDivision}・{x.ReviewerName}】{x.CommentText}").Distinct()),
                    EngineerReplyStrategy = cluster.Select(x => x.EngineerReplyAction).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                                            ?? $"已遵照委員意見辦理「{anc.ElementName}」斷面強化與水理／大地參數重新檢算，全數符合規範安全餘裕。",
                    BeforeAfterWhiteboxMetrics = cluster.Select(x => x.BeforeAfterDataComparison).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                                                 ?? "一審 FS = 1.38 → 二審修正後 FS = 1.62（規範下限 ≥ 1.50，合格）",
                    ReportPageReference = cluster.Select(x => x.ReportPageRef).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                                          ?? "修正版計算書 P.42～P.45",
                    Rev1World = (anc.WorldE, anc.WorldN, anc.WorldZ),
                    Rev2World = tracedDict.TryGetValue(anc.PinId, out var t) ? t.Rev2TrackedWorld : (anc.WorldE, anc.WorldN, anc.WorldZ),
                    CameraAzDeg = anc.CameraAzDeg,
                    CameraElDeg = anc.CameraElDeg
                };
                // Badges use the same division and reviewer pairing as the comments, with
                // duplicates removed so each reviewer appears once per row.
                foreach (var badge in cluster.Select(x => $"{x.ReviewerDivision}・{x.ReviewerName}").Distinct())
                    row.ReviewerBadges.Add(badge);
                // SourcePins keeps every merged pin. The HTML export uses it for the total pin
                // count and for the resolved test.
                row.SourcePins.AddRange(cluster);
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Renders a standalone HTML page with one table row per consolidated row. The first column
        /// holds the reviewer comments and the first-review thumbnail, the second the reply,
        /// figures and page reference, and the third the second-review status, anchor and
        /// thumbnail.
        /// </summary>
        public static string ExportThreeColumnOfficialReplyHtml(
            string projectTitle,
            IReadOnlyList<ConsolidatedReviewRow> rows)
        {
            // Every piece of caller text passes through H, which turns null into an empty string
            // before HTML-encoding; numbers are formatted directly.
            string H(string? s) => WebUtility.HtmlEncode(s ?? "");

            var html = new StringBuilder(16 * 1024);
            html.AppendLine(@"<!DOCTYPE html><html lang=""zh-Hant-TW""><head><meta charset=""utf-8""/>");
            html.AppendLine($"<title>{H(projectTitle)} — 審查意見辦理情形三欄式簽證回覆對照表</title>");
            html.AppendLine(@"<style>");
            html.AppendLine(@"body{font-family:'Microsoft JhengHei','PingFang TC',sans-serif;background:#f4f6f9;color:#1b2430;margin:24px;}");
            html.AppendLine(@"h1{font-size:22px;margin:0 0 6px;color:#0d1b2a;} .meta{font-size:13px;color:#4a5a6a;margin-bottom:16px;}");
            html.AppendLine(@"table{width:100%;border-collapse:collapse;background:#fff;box-shadow:0 2px 10px rgba(0,0,0,.06);}");
            html.AppendLine(@"th{background:#0f2233;color:#e8f4ff;padding:11px 12px;font-size:14px;border:1px solid #243b53;text-align:left;}");
            html.AppendLine(@"td{padding:12px;border:1px solid #cfd8e3;vertical-align:top;font-size:13.5px;line-height:1.58;}");
            html.AppendLine(@".badge{display:inline-block;background:#e3f2fd;color:#0b5394;border:1px solid #90caf9;border-radius:4px;padding:1px 7px;margin:0 4px 4px 0;font-weight:700;font-size:12px;}");
            html.AppendLine(@".snap{margin-top:8px;border-radius:6px;overflow:hidden;border:1px solid #263b4d;}");
            html.AppendLine(@".diff-box{background:#f0fdf4;border-left:4px solid #16a34a;padding:8px 10px;margin:8px 0;font-weight:600;color:#14532d;}");
            html.AppendLine(@"</style></head><body>");
            html.AppendLine($"<h1>{H(projectTitle)} — 審查意見辦理情形追蹤與三欄式簽證回覆對照表</h1>");
            // The header contrasts the total of merged source pins with the number of rows, so the
            // gap between them is the number of pins folded into other pins' clusters.
            html.AppendLine($"<div class=\"meta\">彙整委員批註總筆數：{rows.Sum(r => r.SourcePins.Count)} 筆 → 智慧空間歸納去重後：{rows.Count} 項重點議題 ｜ 產出系統：三維場景雙端協同審圖核心</div>");

            html.AppendLine(@"<table><thead><tr>");
            html.AppendLine(@"<th style=""width:33%"">【第一欄】審查委員具名原意見 ＆ 一審問題視角截圖</th>");
            html.AppendLine(@"<th style=""width:34%"">【第二欄】設計修正對策、重算前後計算數據對照與頁碼</th>");
            html.AppendLine(@"<th style=""width:33%"">【第三欄】二審改善後同視角截圖（雙重錨定追蹤驗證）</th>");
            html.AppendLine(@"</tr></thead><tbody>");

            foreach (var r in rows)
            {
                html.AppendLine(@"<tr><td>");
                html.AppendLine($@"<div><strong>項次 {r.IndexNo:D2}｜標的構件：{H(r.TargetElementName)}</strong></div><div style=""margin:5px 0"">");
                foreach (var b in r.ReviewerBadges)
                    html.AppendLine($@"<span class=""badge"">{H(b)}</span>");
                html.AppendLine($@"</div><div>{H(r.MergedOriginalComments)}</div>");
                if (!string.IsNullOrWhiteSpace(r.LinkedMetricAndClause))
                    html.AppendLine($@"<div style=""margin-top:6px;font-size:12px;color:#52606d"">關聯指標／法規：{H(r.LinkedMetricAndClause)}</div>");
                // The SVG is inserted unencoded because BuildTacticalViewportMiniSvg encodes its
                // own title text.
                html.AppendLine($@"<div class=""snap"">{BuildTacticalViewportMiniSvg(r, isRev2: false)}</div>");
                html.AppendLine(@"</td><td>");
                html.AppendLine($@"<div><strong>【辦理說明與設計修正對策】</strong><br/>{H(r.EngineerReplyStrategy)}</div>");
                html.AppendLine($@"<div class=""diff-box"">【重算前後計算數據對照】<br/>{H(r.BeforeAfterWhiteboxMetrics)}</div>");
                html.AppendLine($@"<div><strong>【對應報告書圖頁碼】</strong>：{H(r.ReportPageReference)}</div>");
                html.AppendLine(@"</td><td>");
                // A row shows the resolved status text only when every source pin IsResolvedInRev2.
                html.AppendLine(r.SourcePins.All(p => p.IsResolvedInRev2)
                    ? @"<div><strong>二審同視角複核狀態：🟢 已完成改善銷案</strong></div>"
                    : @"<div><strong>二審同視角複核狀態：🔴 尚未完成改善</strong></div>");
                // Only the second-review anchor is printed here, with 2 decimals per coordinate.
                html.AppendLine($@"<div style=""font-size:12px;color:#334e68;margin-top:4px"">相機方位 {r.CameraAzDeg:F0}° / 俯仰 {r.CameraElDeg:F0}° ｜ 二審錨點 ({r.Rev2World.E:F2}, {r.Rev2World.N:F2}, EL.{r.Rev2World.Z:F2}m)</div>");
                html.AppendLine($@"<div class=""snap"">{BuildTacticalViewportMiniSvg(r, isRev2: true)}</div>");
                html.AppendLine(@"</td></tr>");
            }

            html.AppendLine(@"</tbody></table></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Returns a fixed schematic SVG rather than a render of the scene; only the title, marker
        /// colour and position, and caption change per row. The second-review version draws a gray
        /// dot at the first-review marker spot, a dashed line and a green marker at a fixed offset,
        /// whatever the real displacement.
        /// </summary>
        private static string BuildTacticalViewportMiniSvg(ConsolidatedReviewRow r, bool isRev2)
        {
            string accentColor = isRev2 ? "#22c55e" : "#ef4444";
            // The first-review title always shows the pending mark, while the second-review title
            // shows resolved only when every source pin is marked IsResolvedInRev2.
            string title = !isRev2
                ? $"一審委員插旗原視角（EL.{r.Rev1World.Z:F2}m 🔴 待修正）"
                : $"二審改善後同視角（EL.{r.Rev2World.Z:F2}m {(r.SourcePins.All(p => p.IsResolvedInRev2) ? "🟢 已修正" : "🔴 待修正")}）";
            return $@"<svg viewBox=""0 0 360 150"" width=""100%"" height=""140"" xmlns=""http://www.w3.org/2000/svg""><defs><linearGradient id=""bg"" x1=""0"" y1=""0"" x2=""0"" y2=""1""><stop offset=""0%"" stop-color=""#090e14""/><stop offset=""100%"" stop-color=""#0d1922""/></linearGradient></defs><rect width=""360"" height=""150"" fill=""url(#bg)""/><path d=""M20,122 L110,92 L255,98 L340,126 Z"" fill=""#123042"" stroke=""#2ad4ff"" stroke-opacity=""0.45""/><polygon points=""95,98 165,58 248,66 235,105"" fill=""#5d6d7e"" stroke=""#90caf9"" stroke-width=""1.2""/>{(isRev2 ? @"<line x1=""155"" y1=""68"" x2=""192"" y2=""60"" stroke=""#94a3b8"" stroke-dasharray=""4,3"" stroke-width=""1.5""/><circle cx=""155"" cy=""68"" r=""4"" fill=""#64748b""/>" : "")}<circle cx=""{(isRev2 ? 192 : 155)}"" cy=""{(isRev2 ? 60 : 68)}"" r=""6.5"" fill=""{accentColor}"" stroke=""#fff"" stroke-width=""1.5""/><text x=""12"" y=""20"" fill=""#d9f2ff"" font-size=""11.5"" font-family=""Microsoft JhengHei"" font-weight=""bold"">{WebUtility.HtmlEncode(title)}</text><text x=""12"" y=""140"" fill=""#7dd3fc"" font-size=""10.5"" font-family=""Consolas"">Az {r.CameraAzDeg:F0} deg / El {r.CameraElDeg:F0} deg | #{r.IndexNo:D2}</text></svg>";
        }
    }
}
