/*
 * Runs pass/fail gates that write small glTF assets, import them through the external BIM
 * importer, and check what comes out. The gates cover the UV-mapped texture and its corner
 * placement, the skirt mesh under the model, a base-color factor baked into texels, and skin and
 * node-translation animation sampled into vertex frames. They also cover cubic-spline
 * interpolation and the interactive HTML export of the imported meshes. Each result goes to the
 * check callback as a gate name, a pass flag and a Traditional Chinese note. The quad and skin
 * imports made first are reused by the HTML gate and passed on to RunBimCapsuleExtrasGates.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// GLSL ES 3.0 vertex shader used here only as a reference: the HTML gate requires it to
    /// declare the aUv input. Positions are scaled per axis by uExag, and the normal's z is divided
    /// by uExag.z before normalizing so it stays perpendicular to a vertically stretched surface;
    /// for example, uExag.z = 2 halves the normal's z. The divisor is floored at 0.2, so uExag.z =
    /// 0.1 still divides by 0.2 rather than blowing up the z. The shadow coordinate is taken 0.08
    /// along the normal, and vRawPos keeps the unscaled position.
    /// </summary>
    private const string AuditVertexShaderSource =
        "#version 300 es\r\n" +
        "precision highp float;\r\n" +
        "layout(location=0) in vec3 aPos;\r\n" +
        "layout(location=1) in vec3 aNormal;\r\n" +
        "layout(location=2) in float aField; // 核心逐頂點定量資料（挖填 ΔZ、最大淹水深；無者為 0）\r\n" +
        "layout(location=3) in vec2 aUv;     // 外部模型貼圖座標（glTF TEXCOORD；無者為 0）\r\n" +
        "uniform mat4 uViewProj;\r\n" +
        "uniform mat4 uView;\r\n" +
        "uniform mat4 uLightVP;\r\n" +
        "uniform vec3 uExag;\r\n" +
        "out vec3 vWorldPos;\r\n" +
        "out float vField;\r\n" +
        "out vec2 vUv;\r\n" +
        "out vec3 vRawPos;\r\n" +
        "out vec3 vNormal;\r\n" +
        "out vec3 vViewPos;\r\n" +
        "out vec3 vViewNormal;\r\n" +
        "out vec4 vShadowCoord;\r\n" +
        "void main() {\r\n" +
        "  vField = aField;\r\n" +
        "  vUv = aUv;\r\n" +
        "  vRawPos = aPos;\r\n" +
        "  vec3 wp = aPos * uExag;\r\n" +
        "  vWorldPos = wp;\r\n" +
        "  vec3 nrm = normalize(vec3(aNormal.x, aNormal.y, aNormal.z / max(0.2, uExag.z)));\r\n" +
        "  vNormal = nrm;\r\n" +
        "  vec4 vp = uView * vec4(wp, 1.0);\r\n" +
        "  vViewPos = vp.xyz;\r\n" +
        "  vViewNormal = mat3(uView) * nrm;\r\n" +
        "  vShadowCoord = uLightVP * vec4(wp + nrm * 0.08, 1.0);\r\n" +
        "  gl_Position = uViewProj * vec4(wp, 1.0);\r\n" +
        "}";

    /// <summary>
    /// Runs every gate in this group in a fixed order, because later gates reuse the quad and skin
    /// imports and the files written to outDir. The check callback takes a gate name, a pass flag
    /// and a note.
    /// </summary>
    private static void RunBimAssetTextureAnimGates(string outDir, Action<string, bool, string> check)
    {
        // A projected site origin shared by all imports, so each mesh's relative vertices are
        // measured from the same point.
        const double originE = 254320.5;
        const double originN = 2681450.25;
        const double originZ = 112d;
        // Local points (0,0) and (1,0) are one unit apart, and so are the target points (originE,
        // originN) and (originE + 1, originN), which lie due east of each other.
        var pinPairs = ((0d, 0d), (1d, 0d), (originE, originN), (254321.5, originN));

        // Imports a generated UV quad at the origin with a white factor (1,1,1,1), so the texels
        // should come through unchanged.
        var quad = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            WriteAuditUvQuad(Path.Combine(outDir, "AuditUvQuad.gltf"), "AuditUvQuad", new double[3], new[] { 1d, 1d, 1d, 1d }),
            originE, originN, originZ, null, null, pinPairs);
        // The textured mesh is the quad itself; the untextured one found later is the skirt.
        var quadMesh = quad.TacticalMeshes.FirstOrDefault(mesh => mesh.Texture != null);
        var cornerNotes = new List<string>();
        // Requires a 2×2 texture, UVs identical to AuditQuadUv, and a mesh that is not a placement
        // preview. A null mesh makes the whole expression false.
        var texturePassed = quadMesh?.Texture is { WidthPx: 2, HeightPx: 2 } &&
                            quadMesh.TexCoords != null &&
                            quadMesh.TexCoords.SequenceEqual(AuditQuadUv) &&
                            !quadMesh.IsPlacementPreview;
        var texture = quadMesh?.Texture;
        var texCoords = quadMesh?.TexCoords;
        // Only with a texture and exactly four UV pairs can each corner be sampled; otherwise the
        // else branch records what was missing.
        if (texture != null && texCoords is { Length: 8 })
        {
            var pixels = texture.Pixels();
            for (var vertex = 0; vertex < 4; vertex++)
            {
                // Samples the imported texture at this vertex's UV and compares it with the texel
                // that AuditQuadCornerTexel assigns to that corner.
                var actual = TexelAt(pixels, texture.WidthPx, texture.HeightPx, texCoords[vertex * 2], texCoords[vertex * 2 + 1]);
                var expected = AuditQuadTexels[AuditQuadCornerTexel[vertex]];
                // Offsets are measured from vertex 0. Glossary x must equal the east offset, and
                // the glTF z, negated, must equal the north offset, so a vertex at z = 1 should
                // sit 1 m south of vertex 0.
                double deltaE = quadMesh!.RelativeVertices[vertex * 3] - quadMesh.RelativeVertices[0];
                double deltaN = quadMesh.RelativeVertices[vertex * 3 + 1] - quadMesh.RelativeVertices[1];
                var positionOk = Math.Abs(deltaE - AuditQuadPos[vertex * 3]) < 0.0001 &&
                                 Math.Abs(deltaN + AuditQuadPos[vertex * 3 + 2]) < 0.0001;
                // The non-short-circuit & evaluates every corner and still adds a note for each
                // one after an earlier failure.
                texturePassed &= (actual == expected) & positionOk;
                cornerNotes.Add($"v{vertex}（ΔE {deltaE:F2}、ΔN {deltaN:F2}）uv({texCoords[vertex * 2]:0.#},{texCoords[vertex * 2 + 1]:0.#})→{actual.Item1},{actual.Item2},{actual.Item3}（應 {expected.Item1},{expected.Item2},{expected.Item3}）");
            }
        }
        else
        {
            cornerNotes.Add("貼圖 " +
                            (quadMesh?.Texture != null ? $"{quadMesh.Texture.WidthPx}×{quadMesh.Texture.HeightPx}" : "無") +
                            "、貼圖座標 " +
                            (quadMesh?.TexCoords == null ? "無" : string.Join(",", quadMesh.TexCoords)));
        }

        // Also requires exactly one textured mesh and the user prompt to contain the localized
        // "textures kept" text for a count of 1.
        check("Gate02_Asset1118_GltfUvTextureKept",
            texturePassed && quad.TexturedMeshCount == 1 &&
            quad.UserPromptMessage.Contains(TacticalSceneText.BimTexturesKept(1), StringComparison.Ordinal),
            $"保留貼圖網格 {quad.TexturedMeshCount}；" + string.Join("；", cornerNotes));

        // Compares the lowest Z of the quad with the highest Z of the skirt. A missing mesh gives
        // NaN, and then the comparison below fails.
        var skirtMesh = quad.TacticalMeshes.FirstOrDefault(mesh => mesh.Texture == null);
        var modelBase = quadMesh == null
            ? double.NaN
            : Enumerable.Range(0, quadMesh.RelativeVertices.Length / 3).Min(k => (double)quadMesh.RelativeVertices[k * 3 + 2]);
        var skirtTop = skirtMesh == null
            ? double.NaN
            : Enumerable.Range(0, skirtMesh.RelativeVertices.Length / 3).Max(k => (double)skirtMesh.RelativeVertices[k * 3 + 2]);
        // The skirt must sit at least 0.03 m below the model base (0.0299 allows for float
        // rounding) and must carry a positive polygon offset.
        check("Gate02_Asset1118_SkirtBelowModelBase",
            skirtMesh != null && modelBase - skirtTop >= 0.0299 && skirtMesh.PolygonOffsetFactor > 0f,
            $"四邊形底高 {modelBase:F3} m、護裙頂高 {skirtTop:F3} m（相差 {modelBase - skirtTop:F3} m，須 ≥ {0.03:F2}）、護裙多邊形偏移 {(skirtMesh?.PolygonOffsetFactor ?? 0f):0.#}");

        // Same quad again, but with a red factor of 0.5, which the importer must multiply into the
        // texels.
        var halfRedMesh = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
                WriteAuditUvQuad(Path.Combine(outDir, "AuditUvQuadHalfRed.gltf"), "AuditUvQuadHalfRed", new double[3], new[] { 0.5, 1d, 1d, 1d }),
                originE, originN, originZ, null, null, pinPairs)
            .TacticalMeshes.FirstOrDefault(mesh => mesh.Texture != null);
        var factorPassed = halfRedMesh?.Texture != null && halfRedMesh.TexCoords != null;
        var factorNotes = new List<string>();
        if (factorPassed)
        {
            var pixels = halfRedMesh!.Texture!.Pixels();
            for (var vertex = 0; vertex < 4; vertex++)
            {
                var actual = TexelAt(pixels, 2, 2, halfRedMesh.TexCoords![vertex * 2], halfRedMesh.TexCoords[vertex * 2 + 1]);
                var plain = AuditQuadTexels[AuditQuadCornerTexel[vertex]];
                // Only red is halved, rounded with Math.Round's default to-even rule. For example,
                // 255 × 0.5 = 127.5 rounds to 128 and 0 stays 0, while green and blue must be
                // unchanged.
                var baked = ((byte)Math.Round(plain.Item1 * 0.5), plain.Item2, plain.Item3);
                factorPassed &= actual == baked;
                factorNotes.Add($"{actual.Item1},{actual.Item2},{actual.Item3}（應 {baked.Item1},{baked.Item2},{baked.Item3}）");
            }
        }
        check("Gate02_Asset1118_GltfTextureFactorBaked", factorPassed,
            factorNotes.Count > 0 ? "四角：" + string.Join("；", factorNotes) : "無貼圖");

        // The skinned sample is imported without pin pairs.
        var skin = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            WriteAuditSkin(Path.Combine(outDir, "AuditSkin.gltf"), "AuditSkin", new double[3]),
            originE, originN, originZ, null, null, null);
        var skinMesh = skin.TacticalMeshes.FirstOrDefault(mesh => mesh.VertexAnimation != null);
        var skinAnim = skinMesh?.VertexAnimation;
        var skinNotes = new List<string>();
        // Expects 31 frames covering 0–1 s, so frame 15 falls at 0.5 s and the last frame at 1 s.
        // The clip name must be AuditBend, and frame 0 must equal the mesh's own vertices, so the
        // static mesh shows the first frame.
        var skinPassed = skinAnim != null && skinAnim.Frames.Length == 31 &&
                         Math.Abs(skinAnim.TimesS[15] - 0.5) < 1e-12 &&
                         Math.Abs(skinAnim.TimesS[^1] - 1d) < 1e-12 &&
                         skin.AnimationClipName == "AuditBend" && skin.AnimationFrameCount == 31 &&
                         skinAnim.Frames[0].SequenceEqual(skinMesh!.RelativeVertices);
        var maxError = 0d;
        if (skinAnim != null && skinAnim.Frames.Length == 31)
        {
            // Frame 15 (0.5 s) is checked against a 45° bend and frame 30 (1 s) against 90°. Each
            // frame's shift from frame 0 is compared per vertex with AuditSkinExpectedShift.
            foreach (var (frame, degrees) in new[] { (15, 45d), (30, 90d) })
            {
                for (var vertex = 0; vertex < 6; vertex++)
                {
                    var (expectedE, expectedN, expectedZ) = AuditSkinExpectedShift(vertex, degrees * Math.PI / 180d);
                    double shiftE = skinAnim.Frames[frame][vertex * 3] - skinAnim.Frames[0][vertex * 3];
                    double shiftN = skinAnim.Frames[frame][vertex * 3 + 1] - skinAnim.Frames[0][vertex * 3 + 1];
                    double shiftZ = skinAnim.Frames[frame][vertex * 3 + 2] - skinAnim.Frames[0][vertex * 3 + 2];
                    maxError = Math.Max(maxError, Math.Max(Math.Abs(shiftE - expectedE), Math.Max(Math.Abs(shiftN - expectedN), Math.Abs(shiftZ - expectedZ))));
                    // Only vertex 4 is written to the note; all six vertices still feed maxError.
                    if (vertex == 4)
                    {
                        skinNotes.Add($"{degrees:0}° 頂點 4 位移 ({shiftE:F4},{shiftN:F4},{shiftZ:F4})，手算 ({expectedE:F4},{expectedN:F4},{expectedZ:F4})");
                    }
                }
            }
            // Worst absolute error over both frames, all six vertices and all three axes must stay
            // under 0.1 mm.
            skinPassed &= maxError < 0.0001;
        }
        check("Gate02_Asset1118_GltfSkinSampled", skinPassed,
            skinAnim != null
                ? $"影格 {skinAnim.Frames.Length}、末影格 {skinAnim.TimesS[^1]:F3} s；{string.Join("；", skinNotes)}；最大誤差 {maxError:E2} m"
                : "無動畫影格（動畫 " + (skin.AnimationClipName ?? "無") + "）");

        // A triangle whose node translation runs from (0,0,0) at 0 s to (3,0,0) at 2 s with the
        // default linear interpolation. Floats returns accessor references that are spliced into
        // the JSON.
        var trsGltf = new MiniGltf();
        var trsPositions = trsGltf.Floats(new float[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }, "VEC3", 3);
        var trsTimes = trsGltf.Floats(new float[] { 0f, 2f }, "SCALAR", 1);
        var trsTranslations = trsGltf.Floats(new float[] { 0f, 0f, 0f, 3f, 0f, 0f }, "VEC3", 3);
        var trs = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            trsGltf.Write(Path.Combine(outDir, "AuditNodeTrs.gltf"),
                "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"AuditNodeTrs\",\"primitives\":[{\"attributes\":{\"POSITION\":" + trsPositions +
                "}}]}],\"animations\":[{\"name\":\"AuditSlide\",\"samplers\":[{\"input\":" + trsTimes +
                ",\"output\":" + trsTranslations +
                "}],\"channels\":[{\"sampler\":0,\"target\":{\"node\":0,\"path\":\"translation\"}}]}]"),
            originE, originN, originZ, null, null, null);
        var slide = trs.TacticalMeshes.FirstOrDefault(mesh => mesh.VertexAnimation != null)?.VertexAnimation;
        // A 2 s clip should give 61 frames, with frame 30 at 1 s.
        var trsPassed = slide != null && slide.Frames.Length == 61 && Math.Abs(slide.TimesS[30] - 1d) < 1e-12;
        var trsError = double.NaN;
        if (trsPassed)
        {
            // Halfway through, linear interpolation gives 0 + 0.5 × 3 = 1.5 m. Every vertex's east
            // coordinate must have moved exactly that far, because a translation moves all
            // vertices equally.
            trsError = Enumerable.Range(0, 3).Max(k => Math.Abs(slide!.Frames[30][k * 3] - slide.Frames[0][k * 3] - 1.5));
            trsPassed = trsError < 0.0001;
        }
        check("Gate02_Asset1118_GltfNodeTrsSampled", trsPassed,
            slide != null
                ? $"影格 {slide.Frames.Length}、第 30 影格 {slide.TimesS[30]:F3} s；東移 1.5 m 之最大誤差 {trsError:E2} m"
                : "無動畫影格");

        // Same motion with CUBICSPLINE. Each key holds an in-tangent, a value and an out-tangent,
        // so key 0 is (0, 0, out 3) and key 1 is (in 0, 3, 0).
        var cubicGltf = new MiniGltf();
        var cubicPositions = cubicGltf.Floats(new float[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }, "VEC3", 3);
        var cubicTimes = cubicGltf.Floats(new float[] { 0f, 2f }, "SCALAR", 1);
        var cubicTranslations = cubicGltf.Floats(new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 3f, 0f, 0f, 0f, 0f, 0f, 3f, 0f, 0f, 0f, 0f, 0f }, "VEC3", 3);
        var cubic = TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(
            cubicGltf.Write(Path.Combine(outDir, "AuditCubic.gltf"),
                "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"name\":\"AuditCubic\",\"primitives\":[{\"attributes\":{\"POSITION\":" + cubicPositions +
                "}}]}],\"animations\":[{\"samplers\":[{\"input\":" + cubicTimes +
                ",\"output\":" + cubicTranslations +
                ",\"interpolation\":\"CUBICSPLINE\"}],\"channels\":[{\"sampler\":0,\"target\":{\"node\":0,\"path\":\"translation\"}}]}]"),
            originE, originN, originZ, null, null, null);
        var cubicAnim = cubic.TacticalMeshes.FirstOrDefault(mesh => mesh.VertexAnimation != null)?.VertexAnimation;
        // Any frame count other than 61 gives NaN, which fails the comparison below.
        var cubicShift = cubicAnim != null && cubicAnim.Frames.Length == 61
            ? cubicAnim.Frames[30][0] - cubicAnim.Frames[0][0]
            : double.NaN;
        // Hermite at s = 0.5 with a 2 s span: 0.5·0 + 0.125·2·3 + 0.5·3 − 0.125·2·0 = 2.25, where
        // linear would give 1.5. The unnamed clip must be labelled "#1".
        check("Gate02_Asset1118_GltfCubicSplineSampled",
            Math.Abs(cubicShift - 2.25) < 0.0001 && cubic.AnimationClipName == "#1",
            $"t＝1 s 東移 {cubicShift:F4} m（Hermite 手算 2.2500；線性為 1.5）；無名動畫標為 {cubic.AnimationClipName ?? "無"}");

        var htmlPath = Path.Combine(outDir, "audit_bim_texture_anim.html");
        // A minimal scene with no nodes, so the exported page carries only the external BIM meshes
        // from the quad and skin imports.
        using (var stubScene = JsonDocument.Parse("{\"ok\":true,\"scene\":{\"nodes\":[]}}"))
        {
            InteractiveHtml3dExporter.ExportToFile(htmlPath, stubScene.RootElement, null, new InteractiveHtml3dExporter.ExportMetadata
            {
                ProjectName = "BIM texture audit",
                IsLicensed = true,
                HudLanguage = "zh-TW",
                ExternalBimMeshes = quad.TacticalMeshes.Concat(skin.TacticalMeshes).ToList()
            });
        }

        var htmlNotes = new List<string>();
        var htmlPassed = false;
        // Reads the data envelope embedded in the exported page; the rest of the gate needs both
        // sample meshes and the skin frames.
        using (var envelope = Engine3dGateChecks.ReadPayload(File.ReadAllText(htmlPath, Encoding.UTF8)))
        {
            if (envelope != null && quadMesh != null && skinMesh != null && skinAnim != null)
            {
                var root = envelope.RootElement;
                var package = TacticalBinarySceneCodec.DecodeFromBase64(root.GetProperty("binarySceneB64").GetString());
                var htmlTextureOk = false;
                // Texture data is keyed by mesh id in bimTex. The entry's "i" indexes the bimImg
                // array of data URLs, and "uv" holds the exported coordinates.
                if (root.TryGetProperty("bimTex", out var bimTex) &&
                    bimTex.TryGetProperty(quadMesh.Id, out var textureEntry) &&
                    root.TryGetProperty("bimImg", out var bimImg))
                {
                    var htmlUv = textureEntry.GetProperty("uv").EnumerateArray().Select(element => element.GetSingle()).ToArray();
                    var dataUrl = bimImg[textureEntry.GetProperty("i").GetInt32()].GetString() ?? "";
                    // The base64 payload starts after the first comma of the data URL.
                    var payloadStart = dataUrl.IndexOf(',') + 1;
                    // Converts to Bgra32 so the bytes below are read in a known order: blue,
                    // green, red, alpha.
                    var bitmap = new FormatConvertedBitmap(
                        BitmapDecoder.Create(new MemoryStream(Convert.FromBase64String(dataUrl.Substring(payloadStart))), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0],
                        PixelFormats.Bgra32, null, 0d);
                    var htmlPixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
                    bitmap.CopyPixels(htmlPixels, bitmap.PixelWidth * 4, 0);
                    var cornersOk = bitmap.PixelWidth == 2 && bitmap.PixelHeight == 2 && Enumerable.Range(0, 4).All(corner =>
                    {
                        // Maps a UV to a texel column or row of the 2×2 image. A UV of 1.0 gives
                        // index 2, which is clamped to 1, so the edge corners stay in range.
                        var x = Math.Min(1, (int)(htmlUv[corner * 2] * 2));
                        var y = Math.Min(1, (int)(htmlUv[corner * 2 + 1] * 2));
                        var offset = (y * 2 + x) * 4;
                        var expected = AuditQuadTexels[AuditQuadCornerTexel[corner]];
                        return htmlPixels[offset + 2] == expected.Item1 &&
                               htmlPixels[offset + 1] == expected.Item2 &&
                               htmlPixels[offset] == expected.Item3;
                    });
                    // 33071 is the WebGL CLAMP_TO_EDGE wrap mode, required in both directions.
                    var clamped = textureEntry.TryGetProperty("w", out var wrap) &&
                                  wrap[0].GetInt32() == 33071 &&
                                  wrap[1].GetInt32() == 33071;
                    htmlTextureOk = htmlUv.SequenceEqual(AuditQuadUv) & cornersOk & clamped;
                    htmlNotes.Add($"貼圖 {bitmap.PixelWidth}×{bitmap.PixelHeight}、UV {string.Join(",", htmlUv)}、四角取色 {(cornersOk ? "符合" : "不符")}、夾邊 {clamped}");
                }
                else
                {
                    htmlNotes.Add("信封無 bimTex／bimImg");
                }

                // The packed skinned mesh must hold the first animation frame. Its looser 0.002 m
                // tolerance applies to the binary-packed vertices.
                var packedSkin = package.Meshes.FirstOrDefault(mesh => mesh.Id == skinMesh.Id);
                var frameGap = packedSkin == null
                    ? double.NaN
                    : Enumerable.Range(0, packedSkin.RelativeVertices.Length).Max(k => (double)Math.Abs(packedSkin.RelativeVertices[k] - skinAnim.Frames[0][k]));
                // The page must list, in its notes array, the exact localized text saying clip
                // AuditBend with 31 frames was not exported.
                var note = Engine3dText.BimAnimNotExported(skin.ModelName, "AuditBend", 31, "zh-TW");
                var noteFound = root.TryGetProperty("notes", out var notes) &&
                                notes.EnumerateArray().Any(element => string.Equals(element.GetString(), note, StringComparison.Ordinal));
                htmlNotes.Add($"骨架網格封包頂點與第一影格最大差 {frameGap:E2} m；場景說明 {(noteFound ? "有" : "無")}「{note}」");
                htmlPassed = (htmlTextureOk && frameGap < 0.002) & noteFound;
            }
            else
            {
                htmlNotes.Add("讀不到信封或樣本");
            }
        }

        // The viewer script must reference the uHasBimTex uniform and the bimTex data, and the
        // reference shader must declare the UV input, before the HTML gate can pass.
        var engineScript = TacticalWebGlEngineJs.BuildCoreEngineScript(false);
        var viewerSamplesTexture = engineScript.Contains("uHasBimTex", StringComparison.Ordinal) &&
                                   engineScript.Contains("bimTex", StringComparison.Ordinal) &&
                                   AuditVertexShaderSource.Contains("in vec2 aUv;", StringComparison.Ordinal);
        check("Gate02_Asset1118_HtmlTextureAndAnimNote", htmlPassed & viewerSamplesTexture,
            string.Join("；", htmlNotes) + "；檢視器貼圖取樣 " + (viewerSamplesTexture ? "有" : "無"));
        // Hands the quad and skin imports and the shared origin to the next gate group rather than
        // importing them again.
        RunBimCapsuleExtrasGates(outDir, check, quad, quadMesh, skin, skinMesh, originE, originN, originZ);
    }
}
