/*
 * Packs a 3D construction scene into a compact binary or Base64 form and reads it back. It can
 * also build such a scene from a JSON node list. BuildFromEnvelopeScene places each JSON node's
 * vertices in world space and picks one package origin from their bounds. It stores every mesh
 * relative to that origin, assigns each node a folder and material from keywords in its name, and
 * repairs triangle winding to get normals. EncodeBinary quantizes each mesh's vertices within its
 * own bounding box, packs each normal into two signed bytes and writes 16- or 32-bit indices.
 * DecodeBinary reads the same fields in the same order, so the two must change together because
 * the stream has no field tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace HydroStudio
{
    /// <summary>
    /// 戰術級三維構件場景封包 v2：區域化浮點相對座標 (16/24-bit 量化) 與法線向量編碼器。
    /// </summary>
    public static class TacticalBinarySceneCodec
    {
        /// <summary>
        /// Six ASCII bytes that open every encoded stream; DecodeBinary reads exactly six bytes and
        /// compares them to this array before anything else.
        /// </summary>
        public static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("HYT3D2");

        /// <summary>
        /// 標準戰術樹目錄。
        /// </summary>
        public static readonly IReadOnlyList<(string Code, string Title)> StandardTreeFolders = new[]
        {
            ("01", "[01] 現況地形與地下地層"),
            ("02", "[02] 整地平臺與分階邊坡"),
            ("03", "[03] 聯外道路與排水邊溝"),
            ("04", "[04] 滯洪沉砂與跨河構造"),
            ("05", "[05] 擋土支撐與深開挖格構"),
            ("06", "[06] 基礎群樁與地錨加固"),
            ("07", "[07] 外部匯入建築與工區配置")
        };

        /// <summary>
        /// The enum value is written as the raw bits byte, so 16 and 24 are the only values the
        /// encoder emits; the decoder treats any byte other than 24 as 16-bit.
        /// </summary>
        public enum QuantizationBits { Bits16 = 16, Bits24 = 24 }

        /// <summary>
        /// Stored as a single byte in the binary stream; DecodeBinary casts the byte back without
        /// range checking, so an unknown byte becomes an unnamed enum value.
        /// </summary>
        public enum TacticalMaterialKind : byte
        {
            NativeTerrain = 0,
            GradedSlope = 1,
            AsphaltRoad = 2,
            ConcreteStructure = 3,
            SteelBracing = 4,
            WaterSurface = 5,
            BimConcreteWall = 6,
            BimCurtainGlass = 7,
            StratumRock = 8,
            AnchorAndPile = 9
        }

        /// <summary>
        /// One mesh of a scene: flat vertex, normal and index arrays in coordinates relative to a
        /// package origin, plus display, classification and check-result fields.
        /// </summary>
        public sealed class TacticalMeshEntry
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            /// <summary>
            /// Defaults match the fallback folder that ClassifyNode returns when no keyword
            /// matches.
            /// </summary>
            public string FolderCode { get; set; } = "04";
            public string FolderTitle { get; set; } = "[04] 滯洪沉砂與跨河構造";
            public TacticalMaterialKind MaterialKind { get; set; } = TacticalMaterialKind.ConcreteStructure;
            /// <summary>
            /// EncodeBinary reads indices 0 to 3 of both colour arrays, so each must hold at least
            /// four bytes.
            /// </summary>
            public byte[] Rgba { get; set; } = new byte[] { 180, 192, 204, 255 };
            public byte[] OriginalRgba { get; set; } = new byte[] { 220, 224, 228, 255 };
            public bool DoubleSided { get; set; }
            public bool IsSlenderMember { get; set; }
            public float PolygonOffsetFactor { get; set; }
            public float PolygonOffsetUnits { get; set; }
            /// <summary>
            /// Flat x,y,z triples; the vertex count is Length / 3 everywhere in this class, so a
            /// trailing partial triple is ignored.
            /// </summary>
            public float[] RelativeVertices { get; set; } = Array.Empty<float>();
            /// <summary>
            /// Used as-is by EncodeBinary only when its length equals RelativeVertices.Length;
            /// otherwise normals are recomputed from the indices.
            /// </summary>
            public float[] Normals { get; set; } = Array.Empty<float>();
            /// <summary>
            /// Triangle list, three vertex indices per triangle, referring to positions in
            /// RelativeVertices.
            /// </summary>
            public int[] Indices { get; set; } = Array.Empty<int>();
            /// <summary>
            /// Null is written as -1 in the binary stream, and any negative value reads back as
            /// null, so these three fields are only meaningful when non-negative.
            /// </summary>
            public double? StressRatio { get; set; }
            public double? SafetyFactor { get; set; }
            public double? MinRequiredFs { get; set; }
            public string RegulationClause { get; set; } = "";
            public string SummaryNote { get; set; } = "";
            public bool IsExternalBim { get; set; }
            public double? BimBaseElevM { get; set; }
            public double? BimRotationDeg { get; set; }
            /// <summary>
            /// The world origin that RelativeVertices are offset from; null means the entry cannot
            /// be rebased and is taken as already matching any target origin.
            /// </summary>
            public (double X, double Y, double Z)? RelativeOrigin { get; set; }

            /// <summary>
            /// Optional per-vertex UV coordinates.
            /// </summary>
            public float[]? TexCoords { get; set; }

            /// <summary>
            /// Optional raster texture applied to the mesh.
            /// </summary>
            public BimTexture? Texture { get; set; }

            /// <summary>
            /// True when this mesh is a placement preview proxy.
            /// </summary>
            public bool IsPlacementPreview { get; set; }

            /// <summary>
            /// Optional per-vertex 3D position morph data.
            /// </summary>
            public BimVertexAnimation? VertexAnimation { get; set; }

            /// <summary>Returns this entry when it has no origin or already sits on the supplied origin; otherwise a shallow clone rebased onto it.</summary>
            public TacticalMeshEntry RebasedTo((double X, double Y, double Z) origin)
            {
                // Exact double comparison: an origin that differs only by rounding still counts as
                // different and triggers a rebase.
                if (RelativeOrigin is not { } o || (o.X == origin.X && o.Y == origin.Y && o.Z == origin.Z))
                    return this;
                // Shallow clone: Normals, Indices, TexCoords and Texture stay shared with the
                // original, but RebaseInPlace assigns fresh vertex and frame arrays to the clone,
                // so the original's positions are left untouched.
                var clone = (TacticalMeshEntry)this.MemberwiseClone();
                clone.RebaseInPlace(origin);
                return clone;
            }

            /// <summary>In-place rebase: shifts the vertices and animation frames onto the new origin's coordinate space.</summary>
            public void RebaseInPlace((double X, double Y, double Z) origin)
            {
                if (RelativeOrigin is not { } o || (o.X == origin.X && o.Y == origin.Y && o.Z == origin.Z))
                    return;
                // A vertex stored relative to o lies at o + v in world space; re-expressing it
                // relative to origin gives v + (o - origin). For example, o.X = 100, origin.X = 90
                // and v.X = 2 give a new v.X of 12.
                double dx = o.X - origin.X;
                double dy = o.Y - origin.Y;
                double dz = o.Z - origin.Z;
                // Builds a new array rather than writing into src, so arrays shared with a clone
                // source are never modified.
                float[] rebase(float[] src)
                {
                    var dst = new float[src.Length];
                    // Elements past the last full triple stay zero in dst.
                    for (int i = 0; i + 2 < src.Length; i += 3)
                    {
                        dst[i]     = (float)(src[i]     + dx);
                        dst[i + 1] = (float)(src[i + 1] + dy);
                        dst[i + 2] = (float)(src[i + 2] + dz);
                    }
                    return dst;
                }
                // Animation frames go through the same shift as the base vertices so that morph
                // targets stay aligned with the rebased mesh.
                RelativeVertices = rebase(RelativeVertices);
                if (VertexAnimation is { } a)
                {
                    VertexAnimation = new BimVertexAnimation
                    {
                        ModelName = a.ModelName,
                        ClipName  = a.ClipName,
                        TimesS    = a.TimesS,
                        Frames    = a.Frames.Select(rebase).ToArray()
                    };
                }
                // Recording the new origin last lets a repeated call with the same origin return
                // early at the top of the method.
                RelativeOrigin = ((double X, double Y, double Z))origin;
            }
        }

        /// <summary>
        /// Raster texture attached to a single mesh, with lazily cached PNG bytes.
        /// </summary>
        public sealed class BimTexture
        {
            /// <summary>
            /// The source bitmap; WidthPx and HeightPx read straight from it, so they always
            /// reflect the current Image.
            /// </summary>
            public required BitmapSource Image { get; init; }
            public int WidthPx => Image.PixelWidth;
            public int HeightPx => Image.PixelHeight;
            public bool HasAlpha { get; init; }
            /// <summary>
            /// Cache for Png(); the first call encodes and stores the bytes, and later calls return
            /// the same array instance.
            /// </summary>
            private byte[]? _png;
            /// <summary>Lazily returns the texture as PNG bytes (cached after first encode).</summary>
            public byte[] Png()
            {
                // Because the cache is filled on first use, callers share one array and should not
                // modify it.
                if (_png is not null) return _png;
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(Image));
                using var ms = new MemoryStream();
                enc.Save(ms);
                return _png = ms.ToArray();
            }
            /// <summary>Pixel data as a W*H*4 byte buffer.</summary>
            public byte[] Pixels()
            {
                // The buffer size and the stride of WidthPx * 4 assume four bytes per pixel;
                // CopyPixels fills the buffer row by row from the top.
                var buf = new byte[WidthPx * HeightPx * 4];
                Image.CopyPixels(buf, WidthPx * 4, 0);
                return buf;
            }
            public int WrapS { get; init; } = 0x2901; // GL REPEAT
            public int WrapT { get; init; } = 0x2901;
        }

        /// <summary>Per-vertex 3D animation track: Frames over TimesS.</summary>
        public sealed class BimVertexAnimation
        {
            /// <summary>
            /// Identifying strings copied unchanged by RebaseInPlace when it rebuilds the
            /// animation.
            /// </summary>
            public string ModelName { get; init; } = "";
            public string ClipName { get; init; } = "";
            public double[] TimesS { get; init; } = Array.Empty<double>();
            /// <summary>Frames[i] is the full vertex array at TimesS[i].</summary>
            public float[][] Frames { get; init; } = Array.Empty<float[]>();
        }

        /// <summary>
        /// Scene container: one shared origin plus meshes whose vertices are relative to it, and
        /// the quantization width used when encoding.
        /// </summary>
        public sealed class TacticalScenePackage
        {
            public double OriginE { get; set; }
            public double OriginN { get; set; }
            public double OriginZ { get; set; }
            public QuantizationBits Bits { get; set; } = QuantizationBits.Bits24;
            public List<TacticalMeshEntry> Meshes { get; } = new();
            /// <summary>
            /// Integer division: counts whole triples only, matching how EncodeBinary derives
            /// vertCount.
            /// </summary>
            public int TotalVertices => Meshes.Sum(m => m.RelativeVertices.Length / 3);
            public int TotalTriangles => Meshes.Sum(m => m.Indices.Length / 3);
        }

        /// <summary>
        /// Maps a node name and alpha to folder code and title, material kind, a slender flag, a
        /// flag that BuildFromEnvelopeScene stores as DoubleSided, and a polygon-offset factor.
        /// Keyword groups are tested in order and the first match wins, so a name that hits both
        /// the road keywords and the grading keywords lands in folder 03.
        /// </summary>
        public static (string NodeCode, string NodeTitle, TacticalMaterialKind KindCode, bool IsSlender, bool IsExternalBim, float PolygonOffsetFactor) ClassifyNode(
            string name, double alpha, bool isExternalBim = false)
        {
            // A null name becomes empty, matches no keyword and falls to the default folder 04
            // unless isExternalBim is set.
            string n = name ?? "";

            // 1. Outer external import
            if (isExternalBim || n.Contains("建築") || n.Contains("廠房") || n.Contains("大樓") ||
                n.Contains("工務") || n.Contains("貨櫃") || n.Contains("機具") || n.Contains("人偶") ||
                n.Contains("小客車") || n.Contains("光電"))
            {
                // The alpha threshold applies only in this branch: alpha 0.9 makes an external
                // mesh glass here, while the water branch below needs alpha under 0.85.
                bool isGlass = alpha < 0.92 || n.Contains("玻璃") || n.Contains("帷幕") || n.Contains("窗");
                TacticalMaterialKind mkind = isGlass ? TacticalMaterialKind.BimCurtainGlass : TacticalMaterialKind.BimConcreteWall;
                bool isSlender = n.Contains("欄杆") || n.Contains("格柵");
                // Every mesh passed in with isExternalBim = true comes back double-sided, and so
                // does every glass mesh.
                bool doubleSided = n.Contains("女兒牆") || n.Contains("欄杆") || n.Contains("挑簷") || isGlass || isExternalBim;
                return ("07", "[07] 外部匯入建築與工區配置", mkind, isSlender, doubleSided, 0f);
            }

            // 2. Foundations, piles, caps, and ground anchors
            if (n.Contains("群樁") || n.Contains("基樁") || n.Contains("樁帽") || n.Contains("地錨") ||
                n.Contains("土釘") || n.Contains("抗滑樁") || n.Contains("錨碇"))
            {
                // Marked slender and single-sided, with no polygon offset.
                return ("06", "[06] 基礎群樁與地錨加固", TacticalMaterialKind.AnchorAndPile, true, false, 0f);
            }

            // 3. Braces, struts, waler beams, steel H-sections
            if (n.Contains("內撐") || n.Contains("圍令") || n.Contains("型鋼") ||
                n.Contains("鋼柱") || n.Contains("格構") || n.Contains("斜撐") || n.Contains("角撐"))
            {
                // Bracing members are both slender and double-sided.
                return ("05", "[05] 擋土支撐與深開挖格構", TacticalMaterialKind.SteelBracing, true, true, 0f);
            }

            // 4. Retaining structures, anti-slide piles, sheet piles, curtains
            if (n.Contains("擋土") || n.Contains("連續壁") || n.Contains("排樁") || n.Contains("鋼板樁") ||
                n.Contains("加勁") || n.Contains("蛇籠") || n.Contains("壓頂梁") || n.Contains("護欄"))
            {
                // Only the listed railing keywords switch this group to steel; any other retaining
                // keyword yields a single-sided concrete structure.
                bool isAnchorHead = n.Contains("護欄") || n.Contains("欄杆");
                TacticalMaterialKind mkind = isAnchorHead ? TacticalMaterialKind.SteelBracing : TacticalMaterialKind.ConcreteStructure;
                return ("05", "[05] 擋土支撐與深開挖格構", mkind, isAnchorHead, isAnchorHead, 0f);
            }
            
            // 5. Main roadways and lateral turnarounds
            if (n.Contains("道路") || n.Contains("車道") || n.Contains("迴車") || n.Contains("路肩") ||
                n.Contains("邊溝") || n.Contains("排水溝") || n.Contains("側溝") || n.Contains("截水溝"))
            {
                // Main roads get a -1 offset factor and drains -0.5, so coplanar roads are pushed
                // further toward the viewer than drainage when both overlap a slope.
                bool isMainRoad = n.Contains("道路") || n.Contains("車道") || n.Contains("迴車");
                TacticalMaterialKind mkind = isMainRoad ? TacticalMaterialKind.AsphaltRoad : TacticalMaterialKind.ConcreteStructure;
                // BuildFromEnvelopeScene sets PolygonOffsetUnits to this factor times 1.5, for
                // example -1.5 for a main road.
                return ("03", "[03] 聯外道路與排水邊溝", mkind, false, false, isMainRoad ? -1f : -0.5f);
            }

            // 6. Retention basins, desilting, water structures, bridges, and surface water
            if (n.Contains("滯洪") || n.Contains("沉砂") || n.Contains("防砂壩") || n.Contains("固床工") ||
                n.Contains("箱涵") || n.Contains("涵洞") || n.Contains("橋") || n.Contains("溢洪") ||
                n.Contains("水面") || n.Contains("水體"))
            {
                // Low alpha alone is enough to treat a basin or bridge mesh as water: alpha 0.8
                // with no water keyword still gives WaterSurface with a -2.5 offset and
                // double-sided rendering.
                bool isWaterSurface = n.Contains("水面") || n.Contains("水體") || alpha < 0.85;
                TacticalMaterialKind mkind = isWaterSurface ? TacticalMaterialKind.WaterSurface : TacticalMaterialKind.ConcreteStructure;
                return ("04", "[04] 滯洪沉砂與跨河構造", mkind, false, isWaterSurface, isWaterSurface ? -2.5f : 0f);
            }

            // 7. Grading terraces, expanded platforms, Berm slopes
            if (n.Contains("整地") || n.Contains("平臺") || n.Contains("平台") || n.Contains("分階") ||
                n.Contains("伯姆") || n.Contains("放坡") || n.Contains("邊坡") || n.Contains("挖填"))
            {
                // Grading surfaces share the -0.5 offset used for drains.
                return ("02", "[02] 整地平臺與分階邊坡", TacticalMaterialKind.GradedSlope, false, false, -0.5f);
            }

            // 8. Geology and subsurface strata
            if (n.Contains("地層") || n.Contains("岩盤") || n.Contains("護裙") || n.Contains("鑽孔"))
            {
                return ("01", "[01] 現況地形與地下地層", TacticalMaterialKind.StratumRock, false, false, 0f);
            }

            // 9. Original terrain and surface topography
            if (n.Contains("地形") || n.Contains("地表") || n.Contains("山坡"))
            {
                // Checked after the stratum keywords, so a name matching both becomes StratumRock.
                return ("01", "[01] 現況地形與地下地層", TacticalMaterialKind.NativeTerrain, false, false, 0f);
            }

            // Default to master structures
            return ("04", "[04] 滯洪沉砂與跨河構造", TacticalMaterialKind.ConcreteStructure, false, false, 0f);
        }

        /// <summary>
        /// Makes triangle winding consistent per connected component (BFS over shared edges),
        /// orients each component by signed volume or, for open surfaces, by upward facing,
        /// and computes area-weighted vertex normals. Out-of-range indices are skipped.
        /// </summary>
        public static float[] RepairWindingAndComputeNormals(float[] relVerts, int[] indices, bool preferUpwardForOpenSurface = false)
        {
            // Order-independent 64-bit edge key
            static long EdgeKey(int a, int b)
            {
                // Packs the larger index into the high 32 bits and the smaller into the low 32, so
                // (3,7) and (7,3) give the same key, (7 << 32) | 3; the uint cast keeps the low
                // half free of sign extension.
                if (a < b) return ((long)b << 32) | (uint)a;
                return ((long)a << 32) | (uint)b;
            }

            // The returned array always has relVerts.Length entries, so it lines up with the
            // vertices even when there are no triangles.
            int vCount = relVerts.Length / 3;
            int triCount = indices.Length / 3;
            var normals = new float[relVerts.Length];
            // With no vertices or no triangles the normals stay all zero and the indices are left
            // untouched.
            if (vCount == 0 || triCount == 0) return normals;

            // 1. Edge-to-triangle adjacency map
            var edgeMap = new Dictionary<long, List<(int triIdx, bool isStart)>>(triCount * 2);
            // Indices are read before they are validated; any triangle with an index outside 0 to
            // vCount - 1 adds no edges and is skipped again in every later pass.
            for (int t = 0; t < triCount; t++)
            {
                int v0 = indices[t * 3];
                int v1 = indices[t * 3 + 1];
                int v2 = indices[t * 3 + 2];
                if ((uint)v0 >= (uint)vCount || (uint)v1 >= (uint)vCount || (uint)v2 >= (uint)vCount)
                    continue;

                void addEdge(int a, int b)
                {
                    // Degenerate edges that repeat a vertex are left out of the adjacency map.
                    if (a == b) return;
                    long key = EdgeKey(a, b);
                    if (!edgeMap.TryGetValue(key, out var list))
                    {
                        list = new List<(int, bool)>(2);
                        edgeMap[key] = list;
                    }
                    // isStart records whether this triangle walks the edge from the smaller index
                    // to the larger one, which the propagation step compares against a neighbour's
                    // direction.
                    list.Add((t, a < b));
                }
                addEdge(v0, v1);
                addEdge(v1, v2);
                addEdge(v2, v0);
            }

            // 2. BFS propagation of consistent orientations
            var isVisited = new bool[triCount];
            // reverse[t] is true when triangle t must be flipped to agree with the first triangle
            // of its component; it is settled once, when t is first reached.
            var reverse = new bool[triCount];
            var queue = new Queue<int>();
            var component = new List<int>();

            for (int start = 0; start < triCount; start++)
            {
                // Each unvisited triangle seeds a new connected component, and each component is
                // oriented independently.
                if (isVisited[start]) continue;

                component.Clear();
                isVisited[start] = true;
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    int curr = queue.Dequeue();
                    component.Add(curr);

                    int cv0 = indices[curr * 3];
                    int cv1 = indices[curr * 3 + 1];
                    int cv2 = indices[curr * 3 + 2];
                    if ((uint)cv0 >= (uint)vCount || (uint)cv1 >= (uint)vCount || (uint)cv2 >= (uint)vCount)
                        continue;

                    void tryPropagate(int v_a, int v_b)
                    {
                        if (v_a == v_b) return;
                        long key = EdgeKey(v_a, v_b);
                        // Only edges shared by exactly two triangles propagate orientation;
                        // boundary edges and edges shared by three or more triangles act as walls
                        // between components.
                        if (!edgeMap.TryGetValue(key, out var connected) || connected.Count != 2)
                            return;

                        // Direction in which curr effectively walks this edge after its own
                        // pending flip.
                        bool startCurr = (v_a < v_b) ^ reverse[curr];
                        foreach (var n in connected)
                        {
                            int nt = n.triIdx;
                            if (nt == curr || isVisited[nt]) continue;
                            isVisited[nt] = true;
                            // Two consistently wound triangles walk a shared edge in opposite
                            // directions, so a neighbour walking it the same way as curr must be
                            // reversed.
                            bool rev = startCurr == n.isStart;
                            reverse[nt] = rev;
                            queue.Enqueue(nt);
                        }
                    }

                    tryPropagate(cv0, cv1);
                    tryPropagate(cv1, cv2);
                    tryPropagate(cv2, cv0);
                }

                // Determine overall component orientation via signed volume or summed normal Z
                double componentVol = 0.0;
                double normalBiasSum = 0.0;
                // Counts component edges used by only one triangle; any such edge marks the
                // component as an open surface.
                int boundaryEdges = 0;

                foreach (var t in component)
                {
                    int cv0 = indices[t * 3];
                    int cv1 = indices[t * 3 + 1];
                    int cv2 = indices[t * 3 + 2];
                    if ((uint)cv0 >= (uint)vCount || (uint)cv1 >= (uint)vCount || (uint)cv2 >= (uint)vCount)
                        continue;

                    // Applies the pending flip locally so the volume and normal sums reflect the
                    // orientation the component will have after repair.
                    if (reverse[t])
                    {
                        int tmp = cv1;
                        cv1 = cv2;
                        cv2 = tmp;
                    }
                    double x0 = relVerts[cv0 * 3], y0 = relVerts[cv0 * 3 + 1], z0 = relVerts[cv0 * 3 + 2];
                    double x1 = relVerts[cv1 * 3], y1 = relVerts[cv1 * 3 + 1], z1 = relVerts[cv1 * 3 + 2];
                    double x2 = relVerts[cv2 * 3], y2 = relVerts[cv2 * 3 + 1], z2 = relVerts[cv2 * 3 + 2];

                    // Z component of the face normal and signed volume contribution
                    double nx = (x1 - x0) * (y2 - y0) - (y1 - y0) * (x2 - x0);
                    normalBiasSum += nx;
                    // Scalar triple product of the three vertices, which is six times the signed
                    // volume of the tetrahedron they form with the coordinate origin; summed over
                    // a closed surface it is positive when faces point outward.
                    componentVol += x0 * (y1 * z2 - z1 * y2) - y0 * (x1 * z2 - z1 * x2) + z0 * (x1 * y2 - y1 * x2);

                    // Count unpaired edges for boundary open surface detection
                    if (edgeMap.TryGetValue(EdgeKey(cv0, cv1), out var ec) && ec.Count == 1) boundaryEdges++;
                    if (edgeMap.TryGetValue(EdgeKey(cv1, cv2), out var ec2) && ec2.Count == 1) boundaryEdges++;
                    if (edgeMap.TryGetValue(EdgeKey(cv2, cv0), out var ec3) && ec3.Count == 1) boundaryEdges++;
                }

                // Open surfaces are flipped when facing down; closed ones when the signed volume is negative
                bool flipComponent = preferUpwardForOpenSurface || boundaryEdges > 0 ? normalBiasSum < -1e-7 : componentVol < -1e-7;
                foreach (var t in component)
                {
                    // A triangle is swapped when exactly one of its own reversal and the component
                    // flip applies. The swap changes the caller's indices array in place.
                    if (reverse[t] ^ flipComponent)
                    {
                        // Swap vertex references in-place
                        int tmp = indices[t * 3 + 1];
                        indices[t * 3 + 1] = indices[t * 3 + 2];
                        indices[t * 3 + 2] = tmp;
                    }
                }
            }

            // 3. Compact vertex normal vector generation
            for (int t = 0; t < triCount; t++)
            {
                // Runs after repair, so face normals follow the corrected winding.
                int v0 = indices[t * 3], v1 = indices[t * 3 + 1], v2 = indices[t * 3 + 2];
                if ((uint)v0 >= (uint)vCount || (uint)v1 >= (uint)vCount || (uint)v2 >= (uint)vCount) continue;

                float x0 = relVerts[v0 * 3], y0 = relVerts[v0 * 3 + 1], z0 = relVerts[v0 * 3 + 2];
                float x1 = relVerts[v1 * 3], y1 = relVerts[v1 * 3 + 1], z1 = relVerts[v1 * 3 + 2];
                float x2 = relVerts[v2 * 3], y2 = relVerts[v2 * 3 + 1], z2 = relVerts[v2 * 3 + 2];

                float ex1 = x1 - x0, ey1 = y1 - y0, ez1 = z1 - z0;
                float ex2 = x2 - x0, ey2 = y2 - y0, ez2 = z2 - z0;

                // Unnormalized cross product; its length is twice the triangle area, which gives
                // larger triangles more weight in the vertex sum.
                float nx = ey1 * ez2 - ez1 * ey2;
                float ny = ez1 * ex2 - ex1 * ez2;
                float nz = ex1 * ey2 - ey1 * ex2;

                // Area-weighted face normal accumulation
                normals[v0 * 3]     += nx; normals[v0 * 3 + 1] += ny; normals[v0 * 3 + 2] += nz;
                normals[v1 * 3]     += nx; normals[v1 * 3 + 1] += ny; normals[v1 * 3 + 2] += nz;
                normals[v2 * 3]     += nx; normals[v2 * 3 + 1] += ny; normals[v2 * 3 + 2] += nz;
            }

            for (int v = 0; v < vCount; v++)
            {
                float rx = normals[v * 3], ry = normals[v * 3 + 1], rz = normals[v * 3 + 2];
                float len = MathF.Sqrt(rx * rx + ry * ry + rz * rz);
                // Vertices that no valid triangle touches, or whose face normals cancel out, fall
                // back to the +Z unit vector.
                if (len > 1e-8f)
                {
                    normals[v * 3]     = rx / len;
                    normals[v * 3 + 1] = ry / len;
                    normals[v * 3 + 2] = rz / len;
                }
                else
                {
                    normals[v * 3]     = 0;
                    normals[v * 3 + 1] = 0;
                    normals[v * 3 + 2] = 1f;
                }
            }
            return normals;
        }

        public static byte[] EncodeBinary(TacticalScenePackage pkg)
        {
            // The initial capacity is only a size hint; the stream grows as needed.
            using var ms = new MemoryStream(Math.Max(1024, pkg.TotalVertices * 12));
            using var bw = new BinaryWriter(ms, Encoding.UTF8, true);

            // Header layout: 6 magic bytes, version byte, bits byte, three origin doubles, then an
            // int32 mesh count. DecodeBinary reads the same fields in the same order.
            bw.Write(MagicBytes);
            bw.Write((byte)2); // Version 2
            bw.Write((byte)pkg.Bits);
            bw.Write(pkg.OriginE);
            bw.Write(pkg.OriginN);
            bw.Write(pkg.OriginZ);
            bw.Write(pkg.Meshes.Count);

            bool isBits24 = pkg.Bits == QuantizationBits.Bits24;
            // The largest code for the chosen width: 2^24 - 1 or 2^16 - 1.
            double maxQ = isBits24 ? 16777215.0 : 65535.0;

            foreach (var m in pkg.Meshes)
            {
                WriteShortUtf8(bw, m.Id);
                WriteShortUtf8(bw, m.Name);
                WriteShortUtf8(bw, m.FolderCode);
                WriteShortUtf8(bw, m.FolderTitle);
                WriteShortUtf8(bw, m.RegulationClause);
                WriteShortUtf8(bw, m.SummaryNote);

                bw.Write((byte)m.MaterialKind);
                byte flags = 0;
                if (m.DoubleSided) flags |= (1 << 0);
                if (m.IsSlenderMember) flags |= (1 << 1);
                if (m.IsExternalBim) flags |= (1 << 2);
                int vertCount = m.RelativeVertices.Length / 3;
                // Indices widen to 32 bits only when some index could exceed the ushort range; for
                // example, a 70000-vertex mesh sets flag bit 3.
                bool isUInt32Indices = vertCount > 65535;
                if (isUInt32Indices) flags |= (1 << 3);
                bw.Write(flags);

                bw.Write(m.Rgba[0]);
                bw.Write(m.Rgba[1]);
                bw.Write(m.Rgba[2]);
                bw.Write(m.Rgba[3]);

                bw.Write(m.OriginalRgba[0]);
                bw.Write(m.OriginalRgba[1]);
                bw.Write(m.OriginalRgba[2]);
                bw.Write(m.OriginalRgba[3]);

                bw.Write(m.PolygonOffsetFactor);
                bw.Write(m.PolygonOffsetUnits);

                // Civil regulatory checks
                bw.Write((float)(m.StressRatio ?? -1.0));
                // Null check values become -1 so the decoder can restore them as null.
                bw.Write((float)(m.SafetyFactor ?? -1.0));
                bw.Write((float)(m.MinRequiredFs ?? -1.0));

                // Mesh local AABB extents
                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                // Per-mesh bounding box; quantization codes are relative to it, so precision
                // depends on mesh size rather than scene size.
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                for (int i = 0; i < vertCount; i++)
                {
                    float vx = m.RelativeVertices[i * 3];
                    float vy = m.RelativeVertices[i * 3 + 1];
                    float vz = m.RelativeVertices[i * 3 + 2];
                    if (vx < minX) minX = vx; if (vx > maxX) maxX = vx;
                    if (vy < minY) minY = vy; if (vy > maxY) maxY = vy;
                    if (vz < minZ) minZ = vz; if (vz > maxZ) maxZ = vz;
                }
                // An empty mesh would otherwise keep MaxValue/MinValue bounds; a fixed 0..1 box
                // keeps the written header values finite.
                if (vertCount == 0)
                {
                    minX = minY = minZ = 0;
                    maxX = maxY = maxZ = 1.0f;
                }
                // The 1e-5 floor avoids division by zero on flat axes: a mesh whose vertices all
                // have z = 5 gets rangeZ 1e-5, every z code is 0, and decoding returns 5.
                float rangeX = Math.Max(1e-5f, maxX - minX);
                float rangeY = Math.Max(1e-5f, maxY - minY);
                float rangeZ = Math.Max(1e-5f, maxZ - minZ);

                bw.Write(minX); bw.Write(minY); bw.Write(minZ);
                bw.Write(rangeX); bw.Write(rangeY); bw.Write(rangeZ);

                bw.Write(vertCount);
                bw.Write(m.Indices.Length);

                // Topology winding repair and vertex normal recomputation
                var normals = (m.Normals != null && m.Normals.Length == m.RelativeVertices.Length)
                    ? m.Normals
                    : RepairWindingAndComputeNormals(m.RelativeVertices, m.Indices);

                // Called before the index loop because RepairWindingAndComputeNormals may swap
                // indices in m.Indices, so the indices written below carry the repaired winding.
                for (int i = 0; i < vertCount; i++)
                {
                    // Example: minX -10 and rangeX 40 put x = 0 at 0.25 of the range, giving 0.25
                    // × 16777215 = 4194303.75, which rounds to 4194304 in 24-bit mode, or 16384 in
                    // 16-bit mode; the 16-bit code decodes to about 0.00015.
                    double qx = Math.Round((m.RelativeVertices[i * 3] - minX) / rangeX * maxQ);
                    double qy = Math.Round((m.RelativeVertices[i * 3 + 1] - minY) / rangeY * maxQ);
                    double qz = Math.Round((m.RelativeVertices[i * 3 + 2] - minZ) / rangeZ * maxQ);
                    // Clamping guards against float rounding pushing a code just outside 0 to
                    // maxQ.
                    qx = Math.Clamp(qx, 0, maxQ);
                    qy = Math.Clamp(qy, 0, maxQ);
                    qz = Math.Clamp(qz, 0, maxQ);

                    uint ux = (uint)qx, uy = (uint)qy, uz = (uint)qz;
                    // Each vertex takes 9 or 6 position bytes plus 2 normal bytes, the per-vertex
                    // sizes DecodeBinary uses in its length check.
                    if (isBits24)
                    {
                        WriteUInt24LE(bw, ux);
                        WriteUInt24LE(bw, uy);
                        WriteUInt24LE(bw, uz);
                    }
                    else
                    {
                        bw.Write((ushort)ux);
                        bw.Write((ushort)uy);
                        bw.Write((ushort)uz);
                    }

                    // Oct-encode normal as 2 signed bytes
                    EncodeOctNormal(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2],
                                    out sbyte ox, out sbyte oy);
                    // Normals are packed in the same loop and order as positions, so position and
                    // normal data are interleaved per vertex.
                    bw.Write(ox);
                    bw.Write(oy);
                }

                // In 16-bit mode each index is truncated to a ushort, which is exact because
                // vertCount is at most 65535.
                if (isUInt32Indices)
                {
                    for (int i = 0; i < m.Indices.Length; i++)
                        bw.Write((uint)m.Indices[i]);
                }
                else
                {
                    for (int i = 0; i < m.Indices.Length; i++)
                        bw.Write((ushort)m.Indices[i]);
                }
            }

            // Flushing makes sure all written bytes reach the stream before ToArray copies its
            // contents.
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Base64 wrapper around EncodeBinary for text transport; DecodeFromBase64 is its inverse.
        /// </summary>
        public static string EncodeToBase64(TacticalScenePackage pkg)
        {
            return Convert.ToBase64String(EncodeBinary(pkg));
        }

        public static TacticalScenePackage DecodeBinary(ReadOnlySpan<byte> data)
        {
            // The span is copied because MemoryStream needs an array; the stream is read-only.
            using var ms = new MemoryStream(data.ToArray(), writable: false);
            using var br = new BinaryReader(ms, Encoding.UTF8);

            // A short stream gives fewer than six bytes here, which fails the comparison and
            // throws the same bad-magic error.
            byte[] magic = br.ReadBytes(6);
            if (!magic.SequenceEqual(MagicBytes))
                throw new InvalidDataException(TacticalSceneText.CodecBadMagic);

            byte version = br.ReadByte();
            if (version != 2)
                throw new InvalidDataException(TacticalSceneText.CodecBadVersion(version));

            // Any bits byte other than 24 is decoded as 16-bit.
            byte bitsByte = br.ReadByte();
            bool isBits24 = bitsByte == 24;
            QuantizationBits bitsMode = isBits24 ? QuantizationBits.Bits24 : QuantizationBits.Bits16;
            double maxQ = isBits24 ? 16777215.0 : 65535.0;

            var pkg = new TacticalScenePackage
            {
                Bits = bitsMode,
                OriginE = br.ReadDouble(),
                OriginN = br.ReadDouble(),
                OriginZ = br.ReadDouble()
            };

            // The mesh count is not validated up front; a truncated stream surfaces as an
            // exception from the reader or from the per-mesh length check.
            int meshCount = br.ReadInt32();
            for (int m = 0; m < meshCount; m++)
            {
                var mesh = new TacticalMeshEntry
                {
                    Id = ReadShortUtf8(br),
                    Name = ReadShortUtf8(br),
                    FolderCode = ReadShortUtf8(br),
                    FolderTitle = ReadShortUtf8(br),
                    RegulationClause = ReadShortUtf8(br),
                    SummaryNote = ReadShortUtf8(br),
                    MaterialKind = (TacticalMaterialKind)br.ReadByte()
                };

                // Bit 0 double-sided, bit 1 slender, bit 2 external, bit 3 32-bit indices,
                // mirroring the flags written in EncodeBinary.
                byte flags = br.ReadByte();
                mesh.DoubleSided = (flags & (1 << 0)) != 0;
                mesh.IsSlenderMember = (flags & (1 << 1)) != 0;
                mesh.IsExternalBim = (flags & (1 << 2)) != 0;
                bool isUInt32Indices = (flags & (1 << 3)) != 0;

                mesh.Rgba = br.ReadBytes(4);
                mesh.OriginalRgba = br.ReadBytes(4);
                mesh.PolygonOffsetFactor = br.ReadSingle();
                mesh.PolygonOffsetUnits = br.ReadSingle();

                float stress = br.ReadSingle();
                float safety = br.ReadSingle();
                float minFs = br.ReadSingle();
                // The encoder's -1 sentinel, and any other negative value, becomes null.
                mesh.StressRatio = stress >= 0 ? (double)stress : null;
                mesh.SafetyFactor = safety >= 0 ? (double)safety : null;
                mesh.MinRequiredFs = minFs >= 0 ? (double)minFs : null;

                float minX = br.ReadSingle();
                float minY = br.ReadSingle();
                float minZ = br.ReadSingle();
                float rangeX = br.ReadSingle();
                float rangeY = br.ReadSingle();
                float rangeZ = br.ReadSingle();

                int vertCount = br.ReadInt32();
                int idxCount = br.ReadInt32();

                // Checks that the declared vertex and index blocks fit in the remaining bytes
                // before allocating arrays, so a corrupt count cannot force a huge allocation; the
                // long arithmetic keeps the products from overflowing.
                long remaining = ms.Length - ms.Position;
                long vertexBytes = (long)vertCount * ((isBits24 ? 9 : 6) + 2);
                long indexBytes = (long)idxCount * (isUInt32Indices ? 4 : 2);
                // Negative counts are rejected here as well, before they can reach the array
                // constructors.
                if (vertCount < 0 || idxCount < 0 || vertexBytes > remaining || indexBytes > remaining - vertexBytes)
                    throw new InvalidDataException();

                var vertices = new float[vertCount * 3];
                var normals = new float[vertCount * 3];
                for (int i = 0; i < vertCount; i++)
                {
                    uint qx, qy, qz;
                    if (isBits24)
                    {
                        qx = ReadUInt24LE(br);
                        qy = ReadUInt24LE(br);
                        qz = ReadUInt24LE(br);
                    }
                    else
                    {
                        qx = br.ReadUInt16();
                        qy = br.ReadUInt16();
                        qz = br.ReadUInt16();
                    }
                    // Inverse of the encoder mapping: min + code / maxQ × range, so each axis
                    // comes back within half a quantization step of its encoded value.
                    vertices[i * 3]     = (float)(minX + (qx / maxQ) * rangeX);
                    vertices[i * 3 + 1] = (float)(minY + (qy / maxQ) * rangeY);
                    vertices[i * 3 + 2] = (float)(minZ + (qz / maxQ) * rangeZ);

                    // Oct normals are lossy, so decoded normals differ slightly from the
                    // originals; re-encoding a decoded package reuses them unchanged because their
                    // length matches the vertex array.
                    sbyte ox = br.ReadSByte();
                    sbyte oy = br.ReadSByte();
                    DecodeOctNormal(ox, oy, out normals[i * 3], out normals[i * 3 + 1], out normals[i * 3 + 2]);
                }

                // Indices are not checked against vertCount here; later consumers such as
                // RepairWindingAndComputeNormals skip out-of-range triangles.
                var indices = new int[idxCount];
                if (isUInt32Indices)
                {
                    for (int i = 0; i < idxCount; i++)
                        indices[i] = (int)br.ReadUInt32();
                }
                else
                {
                    for (int i = 0; i < idxCount; i++)
                        indices[i] = br.ReadUInt16();
                }

                // TexCoords, Texture, VertexAnimation, RelativeOrigin and the remaining fields not
                // in the stream keep their defaults on decoded meshes.
                mesh.RelativeVertices = vertices;
                mesh.Normals = normals;
                mesh.Indices = indices;
                pkg.Meshes.Add(mesh);
            }

            return pkg;
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on invalid Base64 before any decoding
        /// starts.
        /// </summary>
        public static TacticalScenePackage DecodeFromBase64(string base64)
        {
            return DecodeBinary(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Builds a package from a JSON object whose "nodes" array holds mesh nodes, optionally
        /// overriding node origins and vertices with keyframed poses keyed by array position, then
        /// appends extraMeshes rebased to the package origin.
        /// </summary>
        public static TacticalScenePackage BuildFromEnvelopeScene(
            JsonElement? sceneElement,
            IEnumerable<TacticalMeshEntry>? extraMeshes = null,
            QuantizationBits bits = QuantizationBits.Bits24,
            IReadOnlyDictionary<int, Engine3dStaticMoment.NodePose>? poses = null)
        {
            // Node data is collected first and turned into meshes only after all world bounds are
            // known, because the origin depends on every node.
            var pkg = new TacticalScenePackage { Bits = bits };
            var nodesData = new List<(string Name, double Tx, double Ty, double Tz, double ZDeg, byte[] Rgba, List<(double X, double Y, double Z)> LocalVerts, (List<int> Tris, double? Stress, double? Safety) OtherData)>();

            // Sentinel bounds: if no vertex is ever seen, min stays above max, which the origin
            // selection below tests for.
            double globalMinX = double.MaxValue, globalMaxX = double.MinValue;
            double globalMinY = double.MaxValue, globalMaxY = double.MinValue;
            double globalMinZ = double.MaxValue, globalMaxZ = double.MinValue;

            if (sceneElement is { } scene && scene.ValueKind == JsonValueKind.Object &&
                scene.TryGetProperty("nodes", out var nodesArr) && nodesArr.ValueKind == JsonValueKind.Array)
            {
                // idx advances for every array element, including skipped ones, so pose keys
                // always match a node's position in the JSON array.
                int idx = -1;
                foreach (var node in nodesArr.EnumerateArray())
                {
                    idx++;
                    string name = node.TryGetProperty("name", out var nn) ? nn.GetString() ?? "構件" : "構件";
                    if (!node.TryGetProperty("mesh", out var meshEl) || meshEl.ValueKind != JsonValueKind.Object) continue;
                    // GetProperty throws when "origin" is absent, even for nodes whose position
                    // comes from a pose.
                    var origin = node.GetProperty("origin");
                    double tx, ty, tz, rotZ;
                    // Prefer the keyframed NodePose at this scene frame.
                    var pose = poses is not null && poses.TryGetValue(idx, out var foundPose) ? foundPose : null;
                    // A pose replaces the node's translation; rotation still comes from the node's
                    // rotation_z_deg.
                    if (pose is not null)
                    {
                        tx = pose.Origin[0]; ty = pose.Origin[1]; tz = pose.Origin[2];
                    }
                    else
                    {
                        tx = origin[0].GetDouble(); ty = origin[1].GetDouble(); tz = origin[2].GetDouble();
                    }
                    // Rotation is about the Z axis only, in degrees, and defaults to 0 when
                    // absent.
                    rotZ = node.TryGetProperty("rotation_z_deg", out var rzE) ? rzE.GetDouble() : 0.0;
                    double rotRad = rotZ * Math.PI / 180.0;
                    double cosR = Math.Cos(rotRad), sinR = Math.Sin(rotRad);

                    var localVerts = new List<(double X, double Y, double Z)>();
                    // Pose vertices take precedence; otherwise each JSON vertex must be an array
                    // of at least three numbers.
                    var sourceVerts = pose?.LocalVertices
                        ?? meshEl.GetProperty("vertices").EnumerateArray()
                            .Select(el => (el[0].GetDouble(), el[1].GetDouble(), el[2].GetDouble())).ToArray();
                    foreach (var (vx, vy, vz) in sourceVerts)
                    {
                        // Standard 2D rotation followed by translation: with rotZ = 90, vertex (1,
                        // 0, 0) maps to (tx, 1 + ty, tz).
                        double x = vx * cosR - vy * sinR + tx;
                        double y = vx * sinR + vy * cosR + ty;
                        double z = vz + tz;
                        localVerts.Add((x, y, z));

                        if (x < globalMinX) globalMinX = x;
                        if (x > globalMaxX) globalMaxX = x;
                        if (y < globalMinY) globalMinY = y;
                        if (y > globalMaxY) globalMaxY = y;
                        if (z < globalMinZ) globalMinZ = z;
                        if (z > globalMaxZ) globalMaxZ = z;
                    }

                    var tris = new List<int>();
                    foreach (var t in meshEl.GetProperty("triangles").EnumerateArray())
                    {
                        tris.Add(t[0].GetInt32());
                        tris.Add(t[1].GetInt32());
                        tris.Add(t[2].GetInt32());
                    }

                    // Nodes with no vertices or no triangles are dropped before their colour is
                    // read.
                    if (localVerts.Count == 0 || tris.Count == 0) continue;

                    var rgba = node.GetProperty("rgba");
                    // Channels are scaled from 0..1 to bytes with Math.Round's default to-even
                    // rule, so 0.5 becomes 127.5 and rounds to 128; out-of-range inputs are
                    // clamped.
                    var b = new byte[]
                    {
                        (byte)Math.Clamp(Math.Round(rgba[0].GetDouble() * 255.0), 0, 255),
                        (byte)Math.Clamp(Math.Round(rgba[1].GetDouble() * 255.0), 0, 255),
                        (byte)Math.Clamp(Math.Round(rgba[2].GetDouble() * 255.0), 0, 255),
                        (byte)Math.Clamp(Math.Round(rgba[3].GetDouble() * 255.0), 0, 255)
                    };

                    // Non-numeric or missing values become null rather than throwing.
                    double? stress = (node.TryGetProperty("stress_ratio", out var sE) && sE.ValueKind == JsonValueKind.Number) ? sE.GetDouble() : null;
                    double? safety = (node.TryGetProperty("safety_factor", out var fsE) && fsE.ValueKind == JsonValueKind.Number) ? fsE.GetDouble() : null;
                    nodesData.Add((name, tx, ty, tz, rotZ, b, localVerts, (tris, stress, safety)));
                }
            }

            // Materialized once because the sequence is read twice, once for the fallback origin
            // and once when appending.
            var extras = extraMeshes?.ToList();
            // No node contributed vertices, so the origin comes from the first extra mesh that has
            // one, or stays at zero when none does.
            if (globalMinX > globalMaxX)
            {
                var reb = extras?.FirstOrDefault(m => m.RelativeOrigin.HasValue)?.RelativeOrigin;
                if (reb is { } r)
                {
                    pkg.OriginE = r.X;
                    pkg.OriginN = r.Y;
                    pkg.OriginZ = r.Z;
                }
            }
            else
            {
                // The origin sits at the centre of the XY bounds and at the lowest Z, rounded to
                // three decimals; X spanning 1000 to 1100 gives OriginE 1050.
                pkg.OriginE = Math.Round((globalMinX + globalMaxX) * 0.5, 3);
                pkg.OriginN = Math.Round((globalMinY + globalMaxY) * 0.5, 3);
                pkg.OriginZ = Math.Round(globalMinZ, 3);
            }

            // Ids count only kept nodes, formatted to three digits: node_001, node_002 and so on.
            int meshSeq = 1;
            foreach (var nd in nodesData)
            {
                double alpha = nd.Rgba[3] / 255.0;
                var (folderCode, folderTitle, kindCode, isSlender, doubleSided, polygonOffsetFactor) =
                    ClassifyNode(nd.Name, alpha, isExternalBim: false);

                // Subtracting the origin in double before narrowing to float keeps large world
                // coordinates from losing precision.
                var localVerts = new float[nd.LocalVerts.Count * 3];
                for (int i = 0; i < nd.LocalVerts.Count; i++)
                {
                    localVerts[i * 3]     = (float)(nd.LocalVerts[i].X - pkg.OriginE);
                    localVerts[i * 3 + 1] = (float)(nd.LocalVerts[i].Y - pkg.OriginN);
                    localVerts[i * 3 + 2] = (float)(nd.LocalVerts[i].Z - pkg.OriginZ);
                }

                var indicesArr = nd.OtherData.Tris.ToArray();
                // Terrain, slopes, roads and water are oriented by upward facing even when closed,
                // so their shading faces the sky.
                bool preferUpwardForOpenSurface = kindCode == TacticalMaterialKind.NativeTerrain ||
                                                 kindCode == TacticalMaterialKind.GradedSlope ||
                                                 kindCode == TacticalMaterialKind.AsphaltRoad ||
                                                 kindCode == TacticalMaterialKind.WaterSurface;
                var normals = RepairWindingAndComputeNormals(localVerts, indicesArr, preferUpwardForOpenSurface);
                
                // Normals are filled here with matching length, so EncodeBinary will use them
                // rather than repairing this mesh again.
                pkg.Meshes.Add(new TacticalMeshEntry
                {
                    Id = $"node_{meshSeq++:D3}",
                    Name = nd.Name,
                    FolderCode = folderCode,
                    FolderTitle = folderTitle,
                    MaterialKind = kindCode,
                    Rgba = nd.Rgba,
                    OriginalRgba = (byte[])nd.Rgba.Clone(),
                    DoubleSided = doubleSided,
                    IsSlenderMember = isSlender,
                    PolygonOffsetFactor = polygonOffsetFactor,
                    PolygonOffsetUnits = polygonOffsetFactor * 1.5f,
                    RelativeVertices = localVerts,
                    Normals = normals,
                    Indices = indicesArr,
                    StressRatio = nd.OtherData.Stress,
                    SafetyFactor = nd.OtherData.Safety,
                    RegulationClause = DefaultClauseForFolder(folderCode),
                    SummaryNote = $"頂點 {nd.LocalVerts.Count:N0} ‧ 三角面 {(indicesArr.Length / 3):N0}"
                });
            }

            if (extras != null)
            {
                foreach (var ex in extras)
                {
                    // Extras without a RelativeOrigin are added unchanged; the others are cloned
                    // onto the package origin, so the caller's entries are not modified.
                    pkg.Meshes.Add(ex.RebasedTo((pkg.OriginE, pkg.OriginN, pkg.OriginZ)));
                }
            }

            return pkg;
        }

        /// <summary>
        /// Maps a folder code to its default regulation clause text; codes other than 01 to 07 get
        /// the generic fallback.
        /// </summary>
        public static string DefaultClauseForFolder(string code) => code switch
        {
            "01" => "水土保持技術規範第 24 條（地形地質調查）",
            "02" => "水土保持技術規範第 68、75 條（分階整地放坡每 5m 設平臺）",
            "03" => "水土保持技術規範第 85 條（排水邊溝曼寧流速與出水高）",
            "04" => "出流管制計畫書與規劃書檢核基準第 15 點（滯洪減洪與無淹水移轉）",
            "05" => "建築物基礎構造設計規範第 9 章（深開挖擋土支撐應力與變位）",
            "06" => "大地工程地錨設計施工準則 ＆ 民法第 767、796-1 條（地界防越界）",
            "07" => "山坡地建築管理辦法 ＆ 建築技術規則建築設計施工編第 13 章",
            _ => "工程法規驗算基準"
        };

        /// <summary>
        /// Length-prefixed UTF-8: a ushort byte count and then the bytes; a null string is written
        /// as length 0.
        /// </summary>
        private static void WriteShortUtf8(BinaryWriter bw, string s)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(s ?? "");
            // Strings longer than 65535 UTF-8 bytes are cut to that length so the count fits the
            // ushort prefix.
            int len = Math.Min(utf8.Length, 65535);
            bw.Write((ushort)len);
            if (len > 0) bw.Write(utf8, 0, len);
        }

        private static string ReadShortUtf8(BinaryReader br)
        {
            // Reads exactly the prefixed count, so the stream stays aligned for the next field.
            int len = br.ReadUInt16();
            if (len == 0) return "";
            byte[] utf8 = br.ReadBytes(len);
            return Encoding.UTF8.GetString(utf8);
        }

        private static void WriteUInt24LE(BinaryWriter bw, uint v)
        {
            // Low byte first; bits above 23 are dropped, which is safe because codes are clamped
            // to 16777215.
            bw.Write((byte)(v & 0xFF));
            bw.Write((byte)((v >> 8) & 0xFF));
            bw.Write((byte)((v >> 16) & 0xFF));
        }

        private static uint ReadUInt24LE(BinaryReader br)
        {
            byte b0 = br.ReadByte();
            byte b1 = br.ReadByte();
            byte b2 = br.ReadByte();
            // Reassembles little-endian bytes: 0x01, 0x02, 0x03 give 0x030201.
            return (uint)(b0 | (b1 << 8) | (b2 << 16));
        }

        /// <summary>Oct-encode a unit normal into a pair of signed bytes (oct projection,  3 floats → 2 sbytes).</summary>
        private static void EncodeOctNormal(float nx, float ny, float nz, out sbyte ox, out sbyte oy)
        {
            // Divides by the L1 norm so the normal lands on the octahedron |u| + |v| + |z| = 1;
            // the 1e-8 floor keeps a zero vector from dividing by zero.
            float ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
            float inv = 1f / Math.Max(1e-8f, ax + ay + az);
            float u = nx * inv, v = ny * inv;
            // The lower hemisphere is folded onto the outer corners of the square: (0, 0, -1)
            // gives u = v = 0 and folds to (1, 1), stored as (127, 127). A zero coordinate counts
            // as positive here.
            if (nz < 0)
            {
                float nu = (1f - Math.Abs(v)) * (u >= 0f ? 1f : -1f);
                float nv = (1f - Math.Abs(u)) * (v >= 0f ? 1f : -1f);
                u = nu;
                v = nv;
            }
            // Quantizes each coordinate to -127..127, so -128 is never produced and the decoder's
            // ±1 range is symmetric.
            ox = (sbyte)Math.Clamp((int)MathF.Round(u * 127f), -127, 127);
            oy = (sbyte)Math.Clamp((int)MathF.Round(v * 127f), -127, 127);
        }

        private static void DecodeOctNormal(sbyte ox, sbyte oy, out float nx, out float ny, out float nz)
        {
            // Rebuilds z from the octahedron condition; (0, 0) gives z = 1, the +Z normal.
            float ufa = ox / 127f, vfa = oy / 127f;
            float z = 1f - Math.Abs(ufa) - Math.Abs(vfa);
            // A negative z marks a folded lower-hemisphere code; unfolding (127, 127) gives u = v
            // = 0 with z = -1, restoring (0, 0, -1).
            if (z < 0)
            {
                float nu = ufa, nv = vfa;
                ufa = (1f - Math.Abs(nv)) * (nu >= 0f ? 1f : -1f);
                vfa = (1f - Math.Abs(nu)) * (nv >= 0f ? 1f : -1f);
            }
            // Renormalizes to unit length, since points on the octahedron have L1 norm 1 rather
            // than length 1.
            float len = MathF.Sqrt(ufa * ufa + vfa * vfa + z * z);
            if (len > 1e-8f) { nx = ufa / len; ny = vfa / len; nz = z / len; }
            else { nx = 0f; ny = 0f; nz = 1f; }
        }
    }
}
