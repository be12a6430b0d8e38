/*
 * Writes small glTF files into the output directory with MiniGltf, imports each one with
 * ImportExternalBim, and reports one pass/fail gate per feature through the check callback. Each
 * case uses a fresh MiniGltf, whose Floats, UShorts or SparseFloats calls return accessor indices
 * that are spliced into hand-built JSON. Write then saves the file and returns its path. The
 * importer's dimensions, mesh UVs or vertex-animation frames are compared with values worked out
 * by hand, and a failed import puts its error text into the detail string in place of
 * measurements.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// 以暫存 glTF 檔驗證 sparse accessor（有／無底值）、KHR_texture_transform 與 morph 權重（預設及動畫）的匯入結果。
    /// </summary>
    private static void RunGltfImportGates(string outDir, Action<string, bool, string> check)
    {
        // sparse POSITION accessor：無底值時 2 個非零位移，有底值時 1 個
        string Tri(int pos) =>
            "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"M\","
            + "\"primitives\":[{\"attributes\":{\"POSITION\":" + pos + "}}]}]";

        var m = new MiniGltf();
        // With no base buffer, unlisted vertices read as zero. Vertex 0 stays at the origin,
        // vertex 1 becomes (4,0,0) and vertex 2 becomes (0,0,3), so the footprint is 4 by 3.
        string pNo = m.Write(Path.Combine(outDir, "AuditSparseNoBase.gltf"),
            Tri(m.SparseFloats(3, "VEC3", new ushort[] { 1, 2 }, new[] { 4f, 0f, 0f, 0f, 0f, 3f }, null))
                .Replace("\"name\":\"M\"", "\"name\":\"AuditSparseNoBase\""));
        var m2 = new MiniGltf();
        // Here the base is (0,0,0),(1,0,0),(0,0,1). Only vertex 1 is replaced by (5,0,0), and
        // vertex 2 keeps its base z of 1, giving 5 by 1.
        string pYes = m2.Write(Path.Combine(outDir, "AuditSparseBase.gltf"),
            Tri(m2.SparseFloats(3, "VEC3", new ushort[] { 1 }, new[] { 5f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f }))
                .Replace("\"name\":\"M\"", "\"name\":\"AuditSparseBase\""));
        var ra = ImportExternalBim(pNo, out var ea);
        var rb = ImportExternalBim(pYes, out var eb);
        // Item1 tracks glTF x and Item2 tracks glTF z. Each must match within 1e-4 m, and either
        // import returning null fails the whole gate.
        bool pass = ra != null && Math.Abs(ra.RealDimensionsM.Item1 - 4) < 1e-4 && Math.Abs(ra.RealDimensionsM.Item2 - 3) < 1e-4
            && rb != null && Math.Abs(rb.RealDimensionsM.Item1 - 5) < 1e-4 && Math.Abs(rb.RealDimensionsM.Item2 - 1) < 1e-4;
        check("Gate02_Backlog1119_GltfSparseAccessor", pass,
            (ra != null ? $"無底值：東西 {ra.RealDimensionsM.Item1:F3}、南北 {ra.RealDimensionsM.Item2:F3} m（應 4、3）" : "無底值：匯入失敗（" + ea + "）")
            + "；"
            + (rb != null ? $"有底值：東西 {rb.RealDimensionsM.Item1:F3}、南北 {rb.RealDimensionsM.Item2:F3} m（應 5、1）" : "有底值：匯入失敗（" + eb + "）"));

        var mt = new MiniGltf();
        // TEXCOORD_0 below is a constant 0.9 on every vertex. The transform's own texCoord of 1
        // overrides the texture's texCoord 0, so only UVs read from TEXCOORD_1 (AuditQuadUv) can
        // produce the expected values.
        int pPos = mt.Floats(AuditQuadPos, "VEC3", 3);
        int nt0 = mt.Floats(new float[] { 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f }, "VEC2", 2);
        int nt1 = mt.Floats(AuditQuadUv, "VEC2", 2);
        int idx = mt.UShorts(new ushort[] { 0, 1, 2, 0, 2, 3 }, "SCALAR", 1);
        // The texture uses offset (0.25,0.5), a quarter-turn rotation and scale 0.5. The embedded
        // PNG and repeat wrapping (10497) give the material a real texture to carry the extension.
        var rt = ImportExternalBim(mt.Write(Path.Combine(outDir, "AuditTexTransform.gltf"),
            "\"extensionsUsed\":[\"KHR_texture_transform\"],"
            + "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"AuditTexTransform\","
            + "\"primitives\":[{\"attributes\":{\"POSITION\":" + pPos + ",\"TEXCOORD_0\":" + nt0 + ",\"TEXCOORD_1\":" + nt1 + "},"
            + "\"indices\":" + idx + ",\"material\":0}]}]"
            + ",\"materials\":[{\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0,\"texCoord\":0,"
            + "\"extensions\":{\"KHR_texture_transform\":{\"offset\":[0.25,0.5],\"rotation\":" + MiniGltf.N(Math.PI / 2) + ",\"scale\":[0.5,0.5],\"texCoord\":1}}}}}],"
            + "\"textures\":[{\"source\":0,\"sampler\":0}],\"samplers\":[{\"wrapS\":10497,\"wrapT\":10497}],"
            + "\"images\":[{\"uri\":\"data:image/png;base64," + AuditQuadPngB64() + "\"}]"),
            out var et);
        var tm = rt?.TacticalMeshes.FirstOrDefault(x => x.Name.Contains("AuditTexTransform", StringComparison.Ordinal));
        // These are the expected transformed UVs, two values per vertex in vertex order.
        var wantUv = new[] { 0.25, 0.5, 0.25, 1.0, -0.25, 1.0, -0.25, 0.5 };
        var tcs = tm?.TexCoords;
        // The gate passes only with exactly eight values, each within 1e-6. A missing mesh or a
        // null TexCoords fails.
        bool passTex = tcs != null && tcs.Length == 8 && Enumerable.Range(0, 8).All(i => Math.Abs(tcs[i] - wantUv[i]) < 1e-6);
        check("Gate02_Backlog1119_GltfTextureTransform", passTex,
            rt != null ? $"UV {(tm?.TexCoords == null ? "無" : string.Join(",", tm.TexCoords.Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))))}（應 {string.Join(",", wantUv)}）" : "匯入失敗（" + et + "）");

        var mz = new MiniGltf();
        // This is the same triangle as the sparse case with a base.
        int zPos = mz.Floats(new float[] { 0, 0, 0, 1, 0, 0, 0, 0, 1 }, "VEC3", 3);
        // Only vertex 2 carries a displacement, (0,2,0).
        int zTgt = mz.Floats(new float[] { 0, 0, 0, 0, 0, 0, 0, 2, 0 }, "VEC3", 3);
        var rz = ImportExternalBim(mz.Write(Path.Combine(outDir, "AuditMorphDefault.gltf"),
            "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"AuditMorphDefault\","
            + "\"weights\":[0.5],\"primitives\":[{\"attributes\":{\"POSITION\":" + zPos + "},"
            + "\"targets\":[{\"POSITION\":" + zTgt + "}]}]}]"),
            out var ez);
        // The mesh default weight of 0.5 times the 2 m target gives a 1 m height range at rest. If
        // the weights were ignored, every vertex would stay at height 0.
        check("Gate02_Backlog1119_GltfMorphDefaultWeights",
            rz != null && Math.Abs(rz.RealDimensionsM.Item3 - 1) < 0.0001,
            rz != null
                ? $"靜止姿態高差 {rz.RealDimensionsM.Item3:F4} m（應 1.0000；未套權重為 0）"
                : "匯入失敗（" + ez + "）");

        var mMa = new MiniGltf();
        int maPos = mMa.Floats(new float[] { 0, 0, 0, 1, 0, 0, 0, 0, 1 }, "VEC3", 3);
        int maTgt = mMa.Floats(new float[] { 0, 0, 0, 0, 0, 0, 0, 2, 0 }, "VEC3", 3);
        // Keyframes at 0 s and 1 s carry weights 0 and 1. Sampling at 0.5 s should therefore give
        // weight 0.5, which lifts vertex 2 by 1 m.
        int maT = mMa.Floats(new float[] { 0, 1 }, "SCALAR", 1);
        int maW = mMa.Floats(new float[] { 0, 1 }, "SCALAR", 1);
        var rMa = ImportExternalBim(mMa.Write(Path.Combine(outDir, "AuditMorphAnim.gltf"),
            "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"AuditMorphAnim\","
            + "\"weights\":[0],\"primitives\":[{\"attributes\":{\"POSITION\":" + maPos + "},"
            + "\"targets\":[{\"POSITION\":" + maTgt + "}]}]}],"
            + "\"animations\":[{\"name\":\"AuditRise\",\"samplers\":[{\"input\":" + maT + ",\"output\":" + maW + "}],"
            + "\"channels\":[{\"sampler\":0,\"target\":{\"node\":0,\"path\":\"weights\"}}]}]"),
            out var eMa);
        var vaM = rMa?.TacticalMeshes.FirstOrDefault(x => x.Name.Contains("AuditMorphAnim", StringComparison.Ordinal));
        var vaP = vaM?.VertexAnimation;
        // With three values per vertex, index 8 is the last coordinate of vertex 2. Any frame
        // count other than 31 yields NaN, so the comparison below fails.
        var vaP2 = vaP != null && vaP.Frames.Length == 31 ? vaP.Frames[15][8] - vaP.Frames[0][8] : double.NaN;
        // Frame 15 must also fall exactly at 0.5 s.
        bool vaMotionOk = vaP != null && Math.Abs(vaP2 - 1.0) < 1e-4
            && Math.Abs(vaP.TimesS[15] - 0.5) < 1e-12;
        // The import's prompt text must not mention weights at all.
        bool vaNoW = rMa != null && !rMa.UserPromptMessage.Contains("weights", StringComparison.Ordinal);
        // vaMotionOk is true only when rMa is non-null. Because of short-circuiting,
        // AnimationClipName is therefore never read after a failed import.
        check("Gate02_Backlog1119_GltfMorphWeightsAnimated",
            vaMotionOk && rMa.AnimationClipName == "AuditRise" && vaNoW,
            rMa != null
                ? (vaP != null
                    ? $"影格 {vaP.Frames.Length}、0.5 s 頂點 2 上移 {vaP2:F4} m（應 1.0000）；動畫 {rMa.AnimationClipName}；提示含 weights：{!vaNoW}"
                    : $"無動畫影格（提示：{rMa.UserPromptMessage}）")
                : "匯入失敗（" + eMa + "）");
    }
}
