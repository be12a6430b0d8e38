/*
 * Imports an external building model from several file formats into one raw mesh list and converts
 * it to Z-up metres. It drops tiny interior pieces, then places the model in world coordinates.
 * There are four placement routes: a reused lock card, a two-point pin fit, keeping coordinates
 * already near the site, or centring on the site as a preview. Every vertex goes through Place and
 * is stored relative to the site origin. The lock card records the transform so a hot swap repeats
 * it. A foundation skirt with a perimeter earth-depth table and a scale figure follow the model
 * meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HydroStudio
{
    /// <summary>
    /// 外部建築模型（BIM）營建套圖與物理干涉檢核管理員：匯入 .gltf/.glb/.obj/.stl/.dxf/.ifc，
    /// 換算單位與上軸、以世界座標原位／局部置中／雙基準柱心點套圖落座，並產生順坡基礎護裙；
    /// 另含入口斜坡交界與地錨越界／對撞檢核。
    /// </summary>
    public static partial class TacticalBimAlignAndClashManager
    {
        /// <summary>
        /// MeterSourceLocal and Meter both scale by 1.0. MeterSourceLocal is the lock card default
        /// and is what the IFC reader declares when the core reports that units are applied.
        /// </summary>
        public enum BimUnitKind { MeterSourceLocal, Meter, Millimeter, Centimeter, Foot, Inch }

        /// <summary>
        /// YUp input is rotated to Z-up before any bounds or scaling are taken.
        /// </summary>
        public enum BimUpAxis { ZUp, YUp }

        /// <summary>對位鎖卡：記下匯入時的單位、上軸、旋轉與錨點，熱替換時原樣套用。</summary>
        public sealed class AlignmentMatrixLock
        {
            /// <summary>
            /// Kept across hot swaps when non-empty. Its first eight characters form part of every
            /// mesh Id.
            /// </summary>
            public string RecordId { get; set; } = "";
            public string SourceFilePath { get; set; } = "";
            /// <summary>
            /// Lowercase hex SHA-256 of the source bytes; its first six characters tag every mesh
            /// name.
            /// </summary>
            public string ContentSha256 { get; set; } = "";
            public BimUnitKind Unit { get; set; } = BimUnitKind.MeterSourceLocal;
            /// <summary>
            /// Multiplier from source units to metres. With a reused lock card the stored value is
            /// applied as is, not recomputed from Unit.
            /// </summary>
            public double ScaleToMeter { get; set; } = 1.0;
            public BimUpAxis UpAxis { get; set; } = BimUpAxis.ZUp;
            /// <summary>
            /// Counterclockwise rotation about the vertical axis, applied around the source anchor
            /// by Place.
            /// </summary>
            public double RotationZDeg { get; set; }
            /// <summary>
            /// Place maps the source anchor exactly onto the target world point and moves every
            /// other point by its rotated offset. All-zero anchors, the default, give the identity
            /// used for models already in world coordinates.
            /// </summary>
            public double SourceAnchorE { get; set; }
            public double SourceAnchorN { get; set; }
            public double SourceAnchorZ { get; set; }
            public double TargetWorldE { get; set; }
            public double TargetWorldN { get; set; }
            public double TargetWorldZ { get; set; }
            /// <summary>
            /// Set only by the site-centring fallback, or copied from a reused lock card.
            /// </summary>
            public bool IsPlacementPreview { get; set; }
        }

        public sealed class ImportedBimResult
        {
            public string ModelName { get; set; } = "";
            public AlignmentMatrixLock Lock { get; set; } = new();
            /// <summary>
            /// Model meshes come first, then the skirt and the scale figure, all with vertices
            /// relative to the site origin.
            /// </summary>
            public List<TacticalBinarySceneCodec.TacticalMeshEntry> TacticalMeshes { get; } = new();
            public bool WasOutlierCentered { get; set; }
            public string UserPromptMessage { get; set; } = "";
            /// <summary>
            /// Extent in metres along E, N and Z, taken after unit scaling and debris culling and
            /// before rotation.
            /// </summary>
            public (double, double, double) RealDimensionsM { get; set; }
            public int CulledInteriorDebrisSubmeshes { get; set; }
            public List<(double E, double N)> BasementCutoutPolygonWorld { get; } = new();
            public List<(string Side, double RetainedDepthM)> PerimeterEarthPressure { get; } = new();
            public double MaxUnbalancedEarthDepthM { get; set; }
            /// <summary>
            /// Stays NaN unless two-point pins placed the model.
            /// </summary>
            public double TwoPointMaxResidualMeters { get; set; } = double.NaN;
            public int TexturedMeshCount { get; set; }
            public string? AnimationClipName { get; set; }
            public int AnimationFrameCount { get; set; }
        }

        // ─── 專案膠囊快取紀錄（MainWindow.SaveProjectBimCapsuleCache／LoadProjectBimCapsuleCache）───
        public sealed class BimCapsuleCacheRecord
        {
            public string ModelName { get; set; } = "";
            public AlignmentMatrixLock Lock { get; set; } = new();
            public string BinarySceneBase64 { get; set; } = "";
            public string Sha256Hex { get; set; } = "";
            public List<BimCapsuleImage>? Images { get; set; }
            public List<BimCapsuleTexture>? Textures { get; set; }
            public List<BimCapsuleAnimation>? Animations { get; set; }
            public string? ExtrasSha256Hex { get; set; }
        }

        public sealed class BimCapsuleExtras
        {
            public List<BimCapsuleImage>? Images { get; set; }
            public List<BimCapsuleTexture>? Textures { get; set; }
            public List<BimCapsuleAnimation>? Animations { get; set; }
        }

        public sealed class BimCapsuleImage
        {
            public string Png { get; set; } = "";
            public int WrapS { get; set; } = 0x2901;
            public int WrapT { get; set; } = 0x2901;
        }

        public sealed class BimCapsuleTexture
        {
            public string MeshId { get; set; } = "";
            public int Image { get; set; }
            public string Uv { get; set; } = "";
            public bool Preview { get; set; }
        }

        public sealed class BimCapsuleAnimation
        {
            public string MeshId { get; set; } = "";
            public string ModelName { get; set; } = "";
            public string ClipName { get; set; } = "";
            public double[] TimesS { get; set; } = Array.Empty<double>();
            public string Frames { get; set; } = "";
        }

        /// <summary>格式讀入後之子網格（來源座標、來源單位）。</summary>
        internal sealed class RawMesh
        {
            public string Name = "";
            /// <summary>
            /// Flat x, y, z array; Idx holds triangle vertex indices into it. A mesh with fewer
            /// than 9 position values or 3 indices is dropped on import.
            /// </summary>
            public double[] Pos = Array.Empty<double>();
            public int[] Idx = Array.Empty<int>();
            /// <summary>
            /// Default opaque grey, replaced by OBJ material colours or IFC colours.
            /// </summary>
            public byte[] Rgba = { 220, 224, 228, 255 };
            public float[]? Uv;
            public RawTexture? Texture;
            /// <summary>
            /// One vertex array per keyframe with the same layout as Pos, matched by Times. Frames
            /// get the same axis swap and scaling as Pos.
            /// </summary>
            public List<double[]>? Frames;
            public double[]? Times;
        }

        /// <summary>已解碼之 BGRA 貼圖像素（尚未成為 WPF 影像）。</summary>
        internal sealed class RawTexture
        {
            public byte[]? Encoded;
            public double[] Factor = { 1, 1, 1, 1 };
            public int WrapS = 10497, WrapT = 10497;
        }

        internal sealed class RawModel
        {
            public List<RawMesh> Meshes = new();
            public BimUpAxis UpAxis = BimUpAxis.ZUp;
            /// <summary>
            /// Null means no unit was declared, which sends the import to size-based unit
            /// inference.
            /// </summary>
            public BimUnitKind? DeclaredUnit;
            public string? ClipName;
            public int ClipTotal;
            public readonly List<string> Notes = new();
        }

        /// <summary>
        /// Largest single-axis extent, in metres after scaling, for a sub-mesh to count as interior
        /// debris.
        /// </summary>
        private const double DebrisMaxExtentM = 0.40;
        /// <summary>
        /// The skirt top sits this far below the placed base.
        /// </summary>
        private const double SkirtGapM = 0.03;
        /// <summary>
        /// The skirt bottom goes this far below the lower of ground and skirt top at each corner.
        /// </summary>
        private const double SkirtEmbedM = 0.6;
        /// <summary>
        /// If the animated meshes together exceed this many vertices, no mesh is given animation.
        /// </summary>
        private const int MaxAnimatedVertices = 200_000;
        /// <summary>
        /// Used both as the "centre near the site" radius and as the "coordinates large enough to
        /// be world values" threshold in the native-world test.
        /// </summary>
        private const double NativeWorldRadiusM = 20_000;

        /// <summary>
        /// 匯入並落座外部模型。<paramref name="reuseLock"/> 有值時（熱替換）原樣套用其單位、上軸、旋轉與錨點；
        /// 否則有 <paramref name="twoPointPins"/>（來源 E/N 兩點→世界兩點）時做雙基準套圖，
        /// 再否則依外包絡判斷是否已帶世界座標，非者置中於基地（半透明預覽）。
        /// </summary>
        public static ImportedBimResult ImportAndAlignExternalBim(
            string filePath, double siteE, double siteN, double siteZ,
            Func<double, double, double>? terrainZ = null,
            AlignmentMatrixLock? reuseLock = null,
            ((double E, double N) SrcA, (double E, double N) SrcB, (double E, double N) DstA, (double E, double N) DstB)? twoPointPins = null)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new FileNotFoundException(TacticalSceneText.BimFileNotFound, filePath);
            // The file is read once; the same bytes feed the content hash and the parsers that
            // take bytes.
            byte[] bytes = File.ReadAllBytes(filePath);
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            // Dispatch is on the lowercase extension; any other extension throws
            // NotSupportedException.
            RawModel raw = ext switch
            {
                ".gltf" or ".glb" => BimGltfReader.Read(filePath, bytes),
                ".obj" => ReadObj(filePath, bytes),
                ".stl" => ReadStl(bytes),
                ".dxf" => ReadDxf(bytes),
                ".ifc" => ReadIfcThroughCore(filePath),
                _ => throw new NotSupportedException(TacticalSceneText.BimUnsupportedFormat(ext))
            };
            // Sub-meshes without a complete triangle's worth of indices or vertices are removed
            // first; if none remain, the import fails.
            raw.Meshes.RemoveAll(m => m.Idx.Length < 3 || m.Pos.Length < 9);
            if (raw.Meshes.Count == 0) throw new InvalidDataException(TacticalSceneText.BimNoTriangles);

            var notes = new List<string>();
            var result = new ImportedBimResult { ModelName = Path.GetFileNameWithoutExtension(filePath) };
            // A reused lock card keeps its non-empty RecordId; otherwise a new 32-digit GUID
            // string is made. The content hash is always taken from the new bytes, and a locked
            // up-axis overrides the file's.
            var lk = new AlignmentMatrixLock
            {
                RecordId = reuseLock?.RecordId is { Length: > 0 } rid ? rid : Guid.NewGuid().ToString("N"),
                SourceFilePath = Path.GetFullPath(filePath),
                ContentSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                UpAxis = reuseLock?.UpAxis ?? raw.UpAxis
            };

            // 1. 上軸：Y-up 來源 (x, y, z) → (x, −z, y)。
            foreach (var m in raw.Meshes)
            {
                // ToZUp returns a new array, so Pos is replaced rather than edited. Frames are
                // converted the same way so the animation stays aligned with the base mesh.
                if (lk.UpAxis == BimUpAxis.YUp) m.Pos = ToZUp(m.Pos);
                if (m.Frames != null && lk.UpAxis == BimUpAxis.YUp)
                    for (int f = 0; f < m.Frames.Count; f++) m.Frames[f] = ToZUp(m.Frames[f]);
            }

            // 2. 單位：鎖卡 → 檔案宣告 → 依原始外包絡推定。
            var (rawMin, rawMax) = Bounds(raw.Meshes.Select(m => m.Pos));
            if (reuseLock != null) { lk.Unit = reuseLock.Unit; lk.ScaleToMeter = reuseLock.ScaleToMeter; }
            else if (raw.DeclaredUnit is { } du) { lk.Unit = du; lk.ScaleToMeter = UnitScale(du); }
            else
            {
                double ext3 = Math.Max(rawMax[0] - rawMin[0], Math.Max(rawMax[1] - rawMin[1], rawMax[2] - rawMin[2]));
                // The largest raw extent decides the unit: 5000 or more is millimetres, 600 or
                // more is centimetres, otherwise metres. For example, a 12000 × 8000 × 9000 box
                // becomes 12 × 8 × 9 m.
                lk.Unit = ext3 >= 5000 ? BimUnitKind.Millimeter : ext3 >= 600 ? BimUnitKind.Centimeter : BimUnitKind.Meter;
                lk.ScaleToMeter = UnitScale(lk.Unit);
                notes.Add(TacticalSceneText.BimUnitInferred(lk.Unit, rawMax[0] - rawMin[0], rawMax[1] - rawMin[1], rawMax[2] - rawMin[2]));
            }
            // Scaling edits Pos and each frame in place, and is skipped when the factor is exactly
            // 1.
            if (lk.ScaleToMeter != 1.0)
                foreach (var m in raw.Meshes)
                {
                    Scale(m.Pos, lk.ScaleToMeter);
                    if (m.Frames != null) foreach (var fr in m.Frames) Scale(fr, lk.ScaleToMeter);
                }

            // 3. 室內 <0.40 m 碎件剔除：完全落在最大網格外包內之微小子網格。
            if (raw.Meshes.Count > 1)
            {
                // The shell is the sub-mesh with the largest single-axis extent; ties go to the
                // earlier mesh because the ordering is stable.
                var shell = raw.Meshes.OrderByDescending(m => MaxExtent(m.Pos)).First();
                var (sMin, sMax) = Bounds(new[] { shell.Pos });
                // A sub-mesh is culled only if it is not the shell, has no frames, is under 0.40 m
                // on every axis, and its box lies fully inside the shell's box.
                int culled = raw.Meshes.RemoveAll(m => !ReferenceEquals(m, shell) && m.Frames == null && MaxExtent(m.Pos) < DebrisMaxExtentM
                    && Bounds(new[] { m.Pos }) is var (a, b) && Enumerable.Range(0, 3).All(k => a[k] >= sMin[k] && b[k] <= sMax[k]));
                result.CulledInteriorDebrisSubmeshes = culled;
            }

            // 4. 落座。
            var (min, max) = Bounds(raw.Meshes.Select(m => m.Pos));
            result.RealDimensionsM = (max[0] - min[0], max[1] - min[1], max[2] - min[2]);
            double cE = (min[0] + max[0]) / 2, cN = (min[1] + max[1]) / 2;
            // Without a terrain function, every ground height is siteZ.
            double TerrainAt(double e, double n) => terrainZ?.Invoke(e, n) ?? siteZ;
            // Placement order: a reused lock card wins, then two-point pins. Next is the
            // native-world test: the model centre is within 20 km of the site and |E| + |N| of
            // that centre is above 20 km, and the zero anchors make Place the identity. Otherwise
            // the model is centred on the site.
            if (reuseLock != null)
            {
                // A hot swap copies the whole placement, so the new file's bounds do not move the
                // model.
                lk.RotationZDeg = reuseLock.RotationZDeg;
                lk.SourceAnchorE = reuseLock.SourceAnchorE; lk.SourceAnchorN = reuseLock.SourceAnchorN; lk.SourceAnchorZ = reuseLock.SourceAnchorZ;
                lk.TargetWorldE = reuseLock.TargetWorldE; lk.TargetWorldN = reuseLock.TargetWorldN; lk.TargetWorldZ = reuseLock.TargetWorldZ;
                lk.IsPlacementPreview = reuseLock.IsPlacementPreview;
            }
            else if (twoPointPins is { } pins)
            {
                double angS = Math.Atan2(pins.SrcB.N - pins.SrcA.N, pins.SrcB.E - pins.SrcA.E);
                double angD = Math.Atan2(pins.DstB.N - pins.DstA.N, pins.DstB.E - pins.DstA.E);
                // Rotation is the bearing of the destination pair minus that of the source pair.
                // For example, source pins along +E and destination pins along +N give +90°.
                lk.RotationZDeg = (angD - angS) * 180 / Math.PI;
                // The two midpoints become the anchors and there is no scaling, so if the pin
                // spacings differ, half the difference shows up as error at each pin.
                lk.SourceAnchorE = (pins.SrcA.E + pins.SrcB.E) / 2; lk.SourceAnchorN = (pins.SrcA.N + pins.SrcB.N) / 2;
                lk.TargetWorldE = (pins.DstA.E + pins.DstB.E) / 2; lk.TargetWorldN = (pins.DstA.N + pins.DstB.N) / 2;
                // Vertically, the model's lowest point is set onto the ground at the destination
                // midpoint.
                lk.SourceAnchorZ = min[2];
                lk.TargetWorldZ = TerrainAt(lk.TargetWorldE, lk.TargetWorldN);
                var (aE, aN, _) = Place(lk, pins.SrcA.E, pins.SrcA.N, 0);
                var (bE, bN, _) = Place(lk, pins.SrcB.E, pins.SrcB.N, 0);
                // The larger plan miss of the two source pins after placement; equal pin spacings
                // give a result near zero.
                result.TwoPointMaxResidualMeters = Math.Max(Math.Sqrt(Sq(aE - pins.DstA.E) + Sq(aN - pins.DstA.N)),
                                                            Math.Sqrt(Sq(bE - pins.DstB.E) + Sq(bN - pins.DstB.N)));
                // Only a fit under 1 mm adds the alignment note; otherwise the residual appears
                // only in TwoPointMaxResidualMeters.
                if (result.TwoPointMaxResidualMeters < 0.001)
                    notes.Add(TacticalSceneText.BimTwoPointAligned(lk.RotationZDeg, result.TwoPointMaxResidualMeters * 1000));
            }
            else if (Math.Sqrt(Sq(cE - siteE) + Sq(cN - siteN)) < NativeWorldRadiusM && Math.Abs(cE) + Math.Abs(cN) > NativeWorldRadiusM)
            {
                // 已帶專案世界座標：原位落座（恆等轉換）。
                notes.Add(TacticalSceneText.BimNativeWorld);
            }
            else
            {
                // The fallback centres the plan box on the site, drops the lowest point onto the
                // ground there, and flags the placement as a preview.
                lk.SourceAnchorE = cE; lk.SourceAnchorN = cN; lk.SourceAnchorZ = min[2];
                lk.TargetWorldE = siteE; lk.TargetWorldN = siteN; lk.TargetWorldZ = TerrainAt(siteE, siteN);
                lk.IsPlacementPreview = true;
                result.WasOutlierCentered = true;
                notes.Add(TacticalSceneText.BimOutlierCentered);
            }
            result.Lock = lk;

            // 5. 網格 → 戰術網格（相對場景中心）。
            var origin = (siteE, siteN, siteZ);
            string tag = lk.ContentSha256[..6];
            int seq = 0, textured = 0, noUv = 0, undecodable = 0, overCap = 0, downscaled = 0;
            // A pixel budget of 16 × 1024 × 1024 is passed by ref to every Attach call, so it is
            // shared across all meshes of this import.
            long pixelBudget = 16L * 1024 * 1024;
            // Counts vertices of every mesh that has frames, including meshes with fewer than two
            // frames.
            int animatedVerts = raw.Meshes.Where(m => m.Frames != null).Sum(m => m.Pos.Length / 3);
            bool animOverCap = animatedVerts > MaxAnimatedVertices;
            if (animOverCap) notes.Add(TacticalSceneText.BimAnimOverCap(animatedVerts, MaxAnimatedVertices));
            // Decoded textures are kept as object so this method never names a WPF type.
            var textureCache = new Dictionary<RawTexture, object>(ReferenceEqualityComparer.Instance);
            int animatedMeshes = 0;
            foreach (var m in raw.Meshes)
            {
                // Names carry the hash tag. Unnamed meshes use the model name and a 1-based number
                // that counts all meshes, not only unnamed ones.
                string name = $"{tag}·{(m.Name.Length > 0 ? m.Name : result.ModelName + "#" + (seq + 1))}";
                // Alpha is passed to ClassifyNode as a 0–1 value.
                var (code, title, kind, slender, doubleSided, offset) = TacticalBinarySceneCodec.ClassifyNode(name, m.Rgba[3] / 255.0, isExternalBim: true);
                var rel = ToRelative(lk, m.Pos, origin);
                // Indices and colours are cloned so the entry shares no arrays with the raw mesh.
                var idx = (int[])m.Idx.Clone();
                // The Id combines the record prefix with a three-digit sequence from 000. The
                // seq++ inside it also sets the fallback name number of the next mesh.
                var entry = new TacticalBinarySceneCodec.TacticalMeshEntry
                {
                    Id = $"bim_{lk.RecordId[..8]}_{seq++:D3}",
                    Name = name, FolderCode = code, FolderTitle = title, MaterialKind = kind,
                    Rgba = (byte[])m.Rgba.Clone(), OriginalRgba = (byte[])m.Rgba.Clone(),
                    DoubleSided = doubleSided, IsSlenderMember = slender,
                    PolygonOffsetFactor = offset, PolygonOffsetUnits = offset * 1.5f,
                    RelativeVertices = rel, Indices = idx,
                    IsExternalBim = true, BimBaseElevM = lk.TargetWorldZ, BimRotationDeg = lk.RotationZDeg,
                    RelativeOrigin = origin, IsPlacementPreview = lk.IsPlacementPreview,
                    SummaryNote = $"頂點 {m.Pos.Length / 3:N0} ‧ 三角面 {idx.Length / 3:N0}"
                };
                entry.Normals = TacticalBinarySceneCodec.RepairWindingAndComputeNormals(rel, idx);
                if (m.Texture is { } rt)
                {
                    // Each outcome is tallied for the notes below; any outcome other than the
                    // three named ones counts as undecodable.
                    switch (BimTextureDecoder.Attach(entry, rt, m.Uv, textureCache, ref pixelBudget, ref downscaled))
                    {
                        case BimTextureDecoder.Outcome.Textured: textured++; break;
                        case BimTextureDecoder.Outcome.OverCap: overCap++; break;
                        case BimTextureDecoder.Outcome.NoUv: noUv++; break;
                        default: undecodable++; break;
                    }
                }
                // Animation needs at least two frames, a times array, and a vertex total within
                // the cap. Frames get the same placement as the base mesh.
                if (m.Frames is { Count: >= 2 } frames && m.Times is { } times && !animOverCap)
                {
                    entry.VertexAnimation = new TacticalBinarySceneCodec.BimVertexAnimation
                    {
                        ModelName = result.ModelName, ClipName = raw.ClipName ?? "#1", TimesS = times,
                        Frames = frames.Select(f => ToRelative(lk, f, origin)).ToArray()
                    };
                    animatedMeshes++;
                }
                result.TacticalMeshes.Add(entry);
            }
            result.TexturedMeshCount = textured;
            if (textured > 0) notes.Add(TacticalSceneText.BimTexturesKept(textured));
            if (downscaled > 0) notes.Add(TacticalSceneText.BimTexturesDownscaled(downscaled, BimTextureDecoder.MaxTexturePx));
            if (overCap > 0) notes.Add(TacticalSceneText.BimTexturesOverCap(overCap, 16));
            if (noUv > 0) notes.Add(TacticalSceneText.BimTexturesNoUv(noUv));
            if (undecodable > 0) notes.Add(TacticalSceneText.BimTexturesUndecodable(undecodable));
            // The note reads the frame count and time span of the first animated entry. It is
            // skipped when the file gave no clip name, even if meshes were animated.
            if (animatedMeshes > 0 && raw.ClipName is { } clip)
            {
                var anim = result.TacticalMeshes.First(t => t.VertexAnimation != null).VertexAnimation!;
                result.AnimationClipName = clip;
                result.AnimationFrameCount = anim.Frames.Length;
                notes.Add(TacticalSceneText.BimAnimSampled(clip, raw.ClipTotal, anim.Frames.Length, anim.TimesS[^1] - anim.TimesS[0], animatedMeshes));
            }
            // Reader notes come after the import's own notes.
            notes.AddRange(raw.Notes);

            // 6. 順坡基礎護裙、開挖輪廓與四周迎土深度。
            AddSkirtAndEarthPressure(result, lk, min, max, origin, TerrainAt, tag);
            // Both helpers use the post-cull source box and the lock card, so they follow the
            // model's rotation and anchor.
            AddScaleFigure(result, lk, max, min, origin, TerrainAt, tag);
            // All notes are joined with single spaces into one message.
            result.UserPromptMessage = string.Join(" ", notes);
            return result;
        }

        /// <summary>以原鎖卡（旋轉、錨點、單位、上軸、記錄號）重新匯入新版本來源檔，不重新置中。</summary>
        public static ImportedBimResult HotSwapBimSourceFile(AlignmentMatrixLock lockCard, string newFilePath,
            double siteE, double siteN, double siteZ, Func<double, double, double>? terrainZ = null)
            => ImportAndAlignExternalBim(newFilePath, siteE, siteN, siteZ, terrainZ, lockCard, null);

        /// <summary>
        /// Builds a four-sided vertical skirt around the rotated plan box of the model. It also
        /// records the four placed corners as the basement cutout polygon and measures the retained
        /// earth depth on each side.
        /// </summary>
        private static void AddSkirtAndEarthPressure(ImportedBimResult result, AlignmentMatrixLock lk, double[] min, double[] max,
            (double E, double N, double Z) origin, Func<double, double, double> terrainAt, string tag)
        {
            var corners = new[] { (min[0], min[1]), (max[0], min[1]), (max[0], max[1]), (min[0], max[1]) }
                .Select(c => Place(lk, c.Item1, c.Item2, min[2])).ToArray();
            // Every corner is placed at min Z, so all four share the same world base elevation.
            double baseZ = corners[0].Z;
            foreach (var c in corners) result.BasementCutoutPolygonWorld.Add((c.E, c.N));
            double top = baseZ - SkirtGapM;
            var verts = new List<float>();
            foreach (var c in corners)
                verts.AddRange(new[] { (float)(c.E - origin.E), (float)(c.N - origin.N), (float)(top - origin.Z) });
            foreach (var c in corners)
            {
                // The bottom follows the ground at each corner but never rises above the top, so
                // the skirt always has height.
                double bottom = Math.Min(terrainAt(c.E, c.N), top) - SkirtEmbedM;
                verts.AddRange(new[] { (float)(c.E - origin.E), (float)(c.N - origin.N), (float)(bottom - origin.Z) });
            }
            var idx = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                // Each side i→j is two triangles joining top vertices 0–3 to bottom vertices 4–7;
                // no top or bottom cap is added.
                int j = (i + 1) % 4;
                idx.AddRange(new[] { i, j, 4 + j, i, 4 + j, 4 + i });
            }
            var rel = verts.ToArray();
            var ia = idx.ToArray();
            var (code, title, kind, _, _, _) = TacticalBinarySceneCodec.ClassifyNode("基礎護裙", 1, isExternalBim: true);
            result.TacticalMeshes.Add(new TacticalBinarySceneCodec.TacticalMeshEntry
            {
                Id = $"bim_{lk.RecordId[..8]}_skirt", Name = $"{tag}·基礎護裙", FolderCode = code, FolderTitle = title,
                MaterialKind = kind, Rgba = new byte[] { 168, 164, 156, 255 }, OriginalRgba = new byte[] { 168, 164, 156, 255 },
                DoubleSided = true, PolygonOffsetFactor = 1f, PolygonOffsetUnits = 1.5f,
                RelativeVertices = rel, Indices = ia, Normals = TacticalBinarySceneCodec.RepairWindingAndComputeNormals(rel, ia),
                IsExternalBim = true, BimBaseElevM = baseZ, BimRotationDeg = lk.RotationZDeg, RelativeOrigin = origin,
                SummaryNote = "順坡 RC 基礎護裙"
            });

            // 各邊中點地面高於基礎底之深度＝該側迎土深度；最大偏壓差＝最深與最淺側之差。
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i]; var b = corners[(i + 1) % 4];
                double mE = (a.E + b.E) / 2, mN = (a.N + b.N) / 2;
                // Depth is the ground at the side midpoint minus the base; ground below the base
                // counts as zero.
                double depth = Math.Max(0, terrainAt(mE, mN) - baseZ);
                // 外法線方向決定側別。
                double nx = b.N - a.N, ny = -(b.E - a.E);
                // The larger component picks the label, and a tie goes to north/south.
                string side = Math.Abs(ny) >= Math.Abs(nx)
                    ? (ny > 0 ? TacticalSceneText.SideNorthUphill : TacticalSceneText.SideSouthDownhill)
                    : (nx > 0 ? TacticalSceneText.SideEast : TacticalSceneText.SideWest);
                result.PerimeterEarthPressure.Add((side, depth));
            }
            // Difference between the deepest and the shallowest side; for example, depths 3.2,
            // 1.0, 0 and 1.1 give 3.2 m.
            result.MaxUnbalancedEarthDepthM = result.PerimeterEarthPressure.Max(p => p.RetainedDepthM) - result.PerimeterEarthPressure.Min(p => p.RetainedDepthM);
        }

        /// <summary>A 1.75 m engineer scale figure (a 0.45 × 0.30 m box) standing on the ground 1 m past
        /// the model's east-south corner.</summary>
        private static void AddScaleFigure(ImportedBimResult result, AlignmentMatrixLock lk, double[] max, double[] min,
            (double E, double N, double Z) origin, Func<double, double, double> terrainAt, string tag)
        {
            // The footprint is laid out in source coordinates, so it rotates and moves with the
            // model.
            double e0 = max[0] + 1.0, n0 = min[1];
            var foot = new[] { (e0, n0), (e0 + 0.45, n0), (e0 + 0.45, n0 + 0.30), (e0, n0 + 0.30) }
                .Select(c => Place(lk, c.Item1, c.Item2, min[2])).ToArray();
            // Ground is sampled only at the first footprint corner, and the box runs from there to
            // 1.75 m above it.
            double ground = terrainAt(foot[0].E, foot[0].N);
            var verts = new List<float>();
            foreach (double z in new[] { ground, ground + 1.75 })
                foreach (var c in foot)
                    verts.AddRange(new[] { (float)(c.E - origin.E), (float)(c.N - origin.N), (float)(z - origin.Z) });
            // Twelve triangles: the bottom face from vertices 0–3, the top face from 4–7, then the
            // four sides.
            var ia = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            var rel = verts.ToArray();
            string name = $"{tag}·工程師比例人偶 1.75m";
            var (code, title, kind, _, _, _) = TacticalBinarySceneCodec.ClassifyNode(name, 1, isExternalBim: true);
            result.TacticalMeshes.Add(new TacticalBinarySceneCodec.TacticalMeshEntry
            {
                Id = $"bim_{lk.RecordId[..8]}_figure", Name = name, FolderCode = code, FolderTitle = title,
                MaterialKind = kind, Rgba = new byte[] { 255, 152, 0, 255 }, OriginalRgba = new byte[] { 255, 152, 0, 255 },
                RelativeVertices = rel, Indices = ia, Normals = TacticalBinarySceneCodec.RepairWindingAndComputeNormals(rel, ia),
                IsExternalBim = true, BimBaseElevM = ground, BimRotationDeg = lk.RotationZDeg, RelativeOrigin = origin,
                SummaryNote = "1.75 m"
            });
        }

        /// <summary>來源（公尺、Z-up）→ 世界：繞錨點旋轉後移至目標點。</summary>
        private static (double E, double N, double Z) Place(AlignmentMatrixLock lk, double e, double n, double z)
        {
            // Rotates by RotationZDeg around the source anchor, then moves to the target; Z is
            // only shifted. For example, anchor (100, 200, 5), target (0, 0, 50) and 90° send
            // source (101, 200, 7) to (0, 1, 52).
            double r = lk.RotationZDeg * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            double de = e - lk.SourceAnchorE, dn = n - lk.SourceAnchorN;
            return (lk.TargetWorldE + de * c - dn * s, lk.TargetWorldN + de * s + dn * c, lk.TargetWorldZ + z - lk.SourceAnchorZ);
        }

        /// <summary>
        /// The site origin is subtracted in double before narrowing to float, so the stored values
        /// stay small.
        /// </summary>
        private static float[] ToRelative(AlignmentMatrixLock lk, double[] pos, (double E, double N, double Z) origin)
        {
            var rel = new float[pos.Length];
            // A trailing incomplete triple is left as zeros.
            for (int i = 0; i + 2 < pos.Length; i += 3)
            {
                var (e, n, z) = Place(lk, pos[i], pos[i + 1], pos[i + 2]);
                rel[i] = (float)(e - origin.E); rel[i + 1] = (float)(n - origin.N); rel[i + 2] = (float)(z - origin.Z);
            }
            return rel;
        }

        private static double[] ToZUp(double[] p)
        {
            var o = new double[p.Length];
            // (x, y, z) → (x, −z, y): the source Y (up) becomes Z, and the source Z becomes −Y.
            for (int i = 0; i + 2 < p.Length; i += 3) { o[i] = p[i]; o[i + 1] = -p[i + 2]; o[i + 2] = p[i + 1]; }
            return o;
        }

        private static void Scale(double[] p, double s) { for (int i = 0; i < p.Length; i++) p[i] *= s; }

        private static double Sq(double v) => v * v;

        /// <summary>
        /// Meter, MeterSourceLocal and any other value fall through to 1.0.
        /// </summary>
        internal static double UnitScale(BimUnitKind u) => u switch
        {
            BimUnitKind.Millimeter => 0.001,
            BimUnitKind.Centimeter => 0.01,
            BimUnitKind.Foot => 0.3048,
            BimUnitKind.Inch => 0.0254,
            _ => 1.0
        };

        /// <summary>
        /// With no vertices, min stays at MaxValue and max at MinValue.
        /// </summary>
        private static (double[] Min, double[] Max) Bounds(IEnumerable<double[]> arrays)
        {
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (var p in arrays)
                for (int i = 0; i + 2 < p.Length; i += 3)
                    for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], p[i + k]); max[k] = Math.Max(max[k], p[i + k]); }
            return (min, max);
        }

        private static double MaxExtent(double[] p)
        {
            var (a, b) = Bounds(new[] { p });
            return Math.Max(b[0] - a[0], Math.Max(b[1] - a[1], b[2] - a[2]));
        }

        // ─── OBJ（Y-up，無單位）──────────────────────────────────────────
        internal static RawModel ReadObj(string path, byte[] bytes)
        {
            // OBJ is taken as Y-up and declares no unit, so the import infers the unit from size.
            var model = new RawModel { UpAxis = BimUpAxis.YUp };
            // Global vertex list shared by all groups; face indices refer to it.
            var v = new List<double>();
            var kd = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            RawMesh? cur = null;
            // Per-mesh state: each mesh copies only the vertices its faces use, and map turns
            // global indices into mesh-local ones.
            List<double>? pos = null; List<int>? idx = null; Dictionary<int, int>? map = null;
            byte[] color = { 220, 224, 228, 255 };
            void Flush()
            {
                // A mesh with fewer than three indices is dropped when the next mesh starts or at
                // the end of the file.
                if (cur != null && idx!.Count >= 3) { cur.Pos = pos!.ToArray(); cur.Idx = idx.ToArray(); model.Meshes.Add(cur); }
                cur = null;
            }
            void Begin(string name)
            {
                Flush();
                cur = new RawMesh { Name = name, Rgba = (byte[])color.Clone() };
                pos = new List<double>(); idx = new List<int>(); map = new Dictionary<int, int>();
            }
            foreach (var line0 in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                var line = line0.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v" when parts.Length >= 4:
                        for (int k = 1; k <= 3; k++) v.Add(Num(parts[k]));
                        break;
                    // An o or g line starts a new mesh named by the rest of the line.
                    case "o" or "g":
                        Begin(line.Length > 2 ? line[2..].Trim() : "");
                        break;
                    case "mtllib" when parts.Length >= 2:
                        // The material file path is resolved against the OBJ's folder; ReadMtl
                        // skips a missing file.
                        ReadMtl(Path.Combine(Path.GetDirectoryName(path) ?? "", line[7..].Trim()), kd);
                        break;
                    case "usemtl" when parts.Length >= 2:
                        // An unknown material name keeps the current colour.
                        color = kd.TryGetValue(line[7..].Trim(), out var c) ? c : color;
                        // A mesh with no faces yet just takes the new colour; otherwise a new mesh
                        // with the same name starts, so each mesh has one colour.
                        if (cur != null && idx!.Count == 0) cur.Rgba = (byte[])color.Clone();
                        else if (cur != null) Begin(cur.Name);
                        break;
                    case "f" when parts.Length >= 4:
                        // Faces before any o or g line go into an unnamed mesh.
                        if (cur == null) Begin("");
                        var face = new List<int>();
                        for (int k = 1; k < parts.Length; k++)
                        {
                            // Only the position index before the first slash is used; texture and
                            // normal indices are ignored.
                            int vi = int.Parse(parts[k].Split('/')[0], System.Globalization.CultureInfo.InvariantCulture);
                            // Negative indices count back from the vertices read so far (−1 with
                            // 30 read gives 29); positive indices are 1-based.
                            vi = vi < 0 ? v.Count / 3 + vi : vi - 1;
                            // A single out-of-range index aborts the whole import.
                            if (vi < 0 || vi >= v.Count / 3) throw new InvalidDataException(TacticalSceneText.BimNoTriangles);
                            if (!map!.TryGetValue(vi, out int local))
                            {
                                local = pos!.Count / 3;
                                map[vi] = local;
                                pos.AddRange(new[] { v[vi * 3], v[vi * 3 + 1], v[vi * 3 + 2] });
                            }
                            face.Add(local);
                        }
                        // Polygons are fan-triangulated from their first vertex: a quad a b c d
                        // gives (a b c) and (a c d).
                        for (int k = 1; k + 1 < face.Count; k++) idx!.AddRange(new[] { face[0], face[k], face[k + 1] });
                        break;
                }
            }
            Flush();
            return model;
        }

        private static void ReadMtl(string path, Dictionary<string, byte[]> kd)
        {
            if (!File.Exists(path)) return;
            string? name = null;
            foreach (var line0 in File.ReadAllLines(path))
            {
                var p = line0.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // newmtl starts a material with the default grey, Kd scales its 0–1 components to
                // 0–255, and d sets alpha. Kd and d lines before any newmtl are ignored.
                if (p.Length >= 2 && p[0] == "newmtl") { name = line0.Trim()[7..].Trim(); kd[name] = new byte[] { 220, 224, 228, 255 }; }
                else if (name != null && p.Length >= 4 && p[0] == "Kd")
                    for (int k = 0; k < 3; k++) kd[name][k] = (byte)Math.Clamp(Math.Round(Num(p[k + 1]) * 255), 0, 255);
                else if (name != null && p.Length >= 2 && p[0] == "d")
                    kd[name][3] = (byte)Math.Clamp(Math.Round(Num(p[1]) * 255), 0, 255);
            }
        }

        /// <summary>
        /// Invariant culture with Float style, so '.' is always the decimal separator and exponents
        /// are accepted.
        /// </summary>
        private static double Num(string s) => double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

        // ─── STL（Z-up，無單位；二進位或 ASCII）──────────────────────────────
        internal static RawModel ReadStl(byte[] bytes)
        {
            var mesh = new RawMesh { Name = "STL" };
            var pos = new List<double>();
            // Binary is chosen only when the size is exactly 84 + 50 × the triangle count stored
            // at offset 80; anything else is parsed as ASCII.
            bool binary = bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length;
            if (binary)
            {
                int n = (int)BitConverter.ToUInt32(bytes, 80);
                for (int t = 0; t < n; t++)
                    for (int k = 0; k < 9; k++) pos.Add(BitConverter.ToSingle(bytes, 84 + t * 50 + 12 + k * 4));
            }
            else
            {
                foreach (var line in Encoding.ASCII.GetString(bytes).Split('\n'))
                {
                    var p = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    // The solid name is taken only while the mesh still has its default name.
                    if (p.Length >= 4 && p[0] == "vertex") for (int k = 1; k <= 3; k++) pos.Add(Num(p[k]));
                    else if (p.Length >= 2 && p[0] == "solid" && mesh.Name == "STL") mesh.Name = p[1];
                }
            }
            // Vertices are never shared: every nine values form one triangle, and an incomplete
            // trailing triangle is dropped.
            int tri = pos.Count / 9;
            mesh.Pos = pos.Take(tri * 9).ToArray();
            mesh.Idx = Enumerable.Range(0, tri * 3).ToArray();
            // STL keeps the default Z-up and declares no unit.
            var model = new RawModel();
            model.Meshes.Add(mesh);
            return model;
        }

        // ─── DXF（3DFACE；$INSUNITS 為單位）──────────────────────────────
        internal static RawModel ReadDxf(byte[] bytes)
        {
            // DXF is read as alternating group-code and value lines.
            var lines = Encoding.UTF8.GetString(bytes).Replace("\r", "").Split('\n');
            var model = new RawModel();
            var byLayer = new Dictionary<string, (List<double> Pos, List<int> Idx)>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim(), val = lines[i + 1].Trim();
                // The unit value is read two lines further on, skipping the group-code line
                // between. Values other than 1, 2, 4, 5 and 6 leave the unit undeclared.
                if (code == "9" && val == "$INSUNITS" && i + 3 < lines.Length)
                {
                    model.DeclaredUnit = lines[i + 3].Trim() switch
                    {
                        "1" => BimUnitKind.Inch, "2" => BimUnitKind.Foot, "4" => BimUnitKind.Millimeter,
                        "5" => BimUnitKind.Centimeter, "6" => BimUnitKind.Meter, _ => null
                    };
                }
                if (code != "0" || val != "3DFACE") continue;
                var c = new double[12];
                string layer = "0";
                int j = i + 2;
                // Group pairs are read until the next 0 code, which starts the next entity.
                for (; j + 1 < lines.Length && lines[j].Trim() != "0"; j += 2)
                {
                    int g = int.TryParse(lines[j].Trim(), out var gv) ? gv : -1;
                    // Codes 10–13, 20–23 and 30–33 hold X, Y and Z of corners 0–3, stored at
                    // corner × 3 + axis; for example, code 21 is corner 1, Y, stored in c[4].
                    if (g == 8) layer = lines[j + 1].Trim();
                    else if (g is >= 10 and <= 13 or >= 20 and <= 23 or >= 30 and <= 33)
                        c[(g % 10) * 3 + (g / 10 - 1)] = Num(lines[j + 1].Trim());
                }
                // Faces are gathered into one mesh per layer name.
                if (!byLayer.TryGetValue(layer, out var acc)) byLayer[layer] = acc = (new List<double>(), new List<int>());
                int b = acc.Pos.Count / 3;
                acc.Pos.AddRange(c);
                acc.Idx.AddRange(new[] { b, b + 1, b + 2 });
                // The fourth corner equal to the third marks a triangle.
                if (c[9] != c[6] || c[10] != c[7] || c[11] != c[8]) acc.Idx.AddRange(new[] { b, b + 2, b + 3 });
                // i is set so that the loop's +2 lands on the 0 code that ended this entity.
                i = j - 2;
            }
            foreach (var (layer, acc) in byLayer)
                model.Meshes.Add(new RawMesh { Name = layer, Pos = acc.Pos.ToArray(), Idx = acc.Idx.ToArray() });
            return model;
        }

        // ─── IFC：由計算核心解析（單位已套用、Z-up 公尺）───────────────────
        internal static RawModel ReadIfcThroughCore(string path)
        {
            // Parsing is done by the native core, which returns JSON with an ok flag, a meshes
            // array and an optional error.
            using var doc = JsonDocument.Parse(Native.BimImportJson(path, null));
            var root = doc.RootElement;
            // A missing or non-true ok throws with the core's error text, or with the no-triangles
            // message when no error is given.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidDataException(root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : TacticalSceneText.BimNoTriangles);
            var model = new RawModel();
            // units_applied marks the unit as MeterSourceLocal, so no size-based inference runs
            // and the scale is 1.
            if (root.TryGetProperty("units_applied", out var ua) && ua.ValueKind == JsonValueKind.True) model.DeclaredUnit = BimUnitKind.MeterSourceLocal;
            foreach (var m in root.GetProperty("meshes").EnumerateArray())
            {
                // Each vertex is a three-element array, flattened into x, y, z.
                var pos = m.GetProperty("vertices").EnumerateArray().SelectMany(v => new[] { v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble() }).ToArray();
                var idx = new List<int>();
                // Triangles may arrive as nested triples or as a flat list; both are flattened
                // into one index list.
                if (m.TryGetProperty("triangles", out var tr))
                    foreach (var t in tr.EnumerateArray())
                    {
                        if (t.ValueKind == JsonValueKind.Array) idx.AddRange(t.EnumerateArray().Select(x => x.GetInt32()));
                        else idx.Add(t.GetInt32());
                    }
                string cls = m.TryGetProperty("class", out var ce) ? ce.GetString() ?? "" : "";
                string nm = m.TryGetProperty("name", out var ne) && ne.ValueKind == JsonValueKind.String ? ne.GetString() ?? "" : "";
                // The mesh name is the class, followed by the element name when one is present.
                var mesh = new RawMesh { Name = nm.Length > 0 ? $"{cls} {nm}" : cls, Pos = pos, Idx = idx.ToArray() };
                // A colour is used only when exactly four 0–1 values are present.
                if (m.TryGetProperty("rgba", out var rg) && rg.ValueKind == JsonValueKind.Array && rg.GetArrayLength() == 4)
                    mesh.Rgba = rg.EnumerateArray().Select(x => (byte)Math.Clamp(Math.Round(x.GetDouble() * 255), 0, 255)).ToArray();
                model.Meshes.Add(mesh);
            }
            return model;
        }
    }
}
