/*
 * Runs self-check gates for the main window and reports each one through the supplied check
 * callback as a gate name, a pass flag and a details string. The first gate set saves imported BIM
 * models to the project capsule cache and loads them back, then checks four cases: normal size
 * caps, tiny caps, an old-format file and a tampered file. The scene gates switch to page 4 and
 * wait for the dispatcher to go idle. They then import a textured quad and a skinned model and
 * check texture sampling, UV interpolation along clip seams and animation playback. Both node
 * names then go on to the reload and hot-swap gates. The last gate exports interactive HTML for a
 * Taiwan and a US project in three HUD languages and checks where tender clauses appear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        // The capsule cache must carry the quad's texture and the skin's vertex animation through a
        // save/load round trip, drop them (keeping the average colour) when over the size caps,
        // read an old capsule without extras, and reject a record whose texture data was tampered with.
        private static void RunBimCapsuleExtrasGates(string outDir, Action<string, bool, string> check,
            TacticalBimAlignAndClashManager.ImportedBimResult quad, TacticalBinarySceneCodec.TacticalMeshEntry? qe,
            TacticalBimAlignAndClashManager.ImportedBimResult skin, TacticalBinarySceneCodec.TacticalMeshEntry? se,
            double e0, double n0, double z0)
        {
            // Taken from the pre-save entry so the loaded animation can be compared against it; a
            // null se leaves this null and animOk false.
            var skinAnim = se?.VertexAnimation;
            string projPath = Path.Combine(outDir, "audit_capsule_proj.toml");
            // A null notices list and the normal maximum caps, so both extras are expected to
            // survive the round trip.
            SaveProjectBimCapsuleCache(projPath, new[] { quad, skin }, e0, n0, z0, null, MaxCapsuleTextureBytes, MaxCapsuleAnimBytes);
            var loaded = LoadProjectBimCapsuleCache(projPath);
            // Records load in save order, so index 0 is the quad and index 1 the skin; lookups
            // happen only when exactly two records come back, otherwise the mesh is null and the
            // gate fails.
            var quadBack = loaded.Count == 2 && qe is not null ? loaded[0].Item2.Meshes.FirstOrDefault(m => m.Id == qe.Id) : null;
            var skinBack = loaded.Count == 2 && se is not null ? loaded[1].Item2.Meshes.FirstOrDefault(m => m.Id == se.Id) : null;

            bool textureOk = false;
            List<string> details = [];
            var tex = quadBack?.Texture;
            // Eight floats are four (u, v) pairs, one per quad corner.
            if (tex is not null && quadBack!.TexCoords is { Length: 8 } uv)
            {
                var px = tex.Pixels();
                // Corner i is sampled at (uv[2i], uv[2i+1]) from the decoded pixels, giving one
                // colour tuple per corner.
                var got = Enumerable.Range(0, 4).Select(i => TexelAt(px, tex.WidthPx, tex.HeightPx, uv[i * 2], uv[i * 2 + 1])).ToList();
                // 33071 = glTF CLAMP_TO_EDGE
                textureOk = uv.SequenceEqual(qe!.TexCoords)
                    && Enumerable.Range(0, 4).All(i => got[i] == AuditQuadTexels[AuditQuadCornerTexel[i]])
                    && tex.WrapS == 33071;
                details.Add("四角 " + string.Join("／", got.Select(g => $"{g.Item1},{g.Item2},{g.Item3}")));
            }
            else
            {
                // Reports which condition failed: mesh missing, no texture, or TexCoords not eight
                // values.
                details.Add("四邊形貼圖 " + (quadBack is null ? "（無此網格）" : quadBack.Texture is null ? "無" : "UV 不符"));
            }

            var animBack = skinBack?.VertexAnimation;
            // Exact equality with no tolerance on times, clip name and every frame array, so any
            // lossy storage of the frames fails this gate.
            bool animOk = skinAnim is not null && animBack is not null
                && animBack.Frames.Length == skinAnim.Frames.Length
                && animBack.TimesS.SequenceEqual(skinAnim.TimesS)
                && animBack.ClipName == skinAnim.ClipName
                && Enumerable.Range(0, skinAnim.Frames.Length).All(k => animBack.Frames[k].SequenceEqual(skinAnim.Frames[k]));
            details.Add($"動畫 {(animBack is null ? "無" : $"{animBack.Frames.Length} 影格「{animBack.ClipName}」")}（存檔前 {skinAnim?.Frames.Length ?? 0} 影格）逐頂點 {(animOk ? "相同" : "不同")}");
            check("Gate02_Asset1118_CapsuleTextureAnimRoundTrip", loaded.Count == 2 && textureOk && animOk, string.Join("；", details));

            // Caps of 16 bytes force both extras out of the capsule.
            string capPath = Path.Combine(outDir, "audit_capsule_cap.toml");
            List<string> notices = [];
            // The notices list is passed here so the save can report which extras it dropped.
            SaveProjectBimCapsuleCache(capPath, new[] { quad, skin }, e0, n0, z0, notices, 16L, 16L);
            var capped = LoadProjectBimCapsuleCache(capPath);
            var quadCapped = capped.Count == 2 && qe is not null ? capped[0].Item2.Meshes.FirstOrDefault(m => m.Id == qe.Id) : null;
            var skinCapped = capped.Count == 2 && se is not null ? capped[1].Item2.Meshes.FirstOrDefault(m => m.Id == se.Id) : null;
            // Expected notices use a count of one model and the cap in MiB (16 / 1048576 ≈
            // 1.53e-5); notices must contain these exact strings, so their formatting has to match
            // what the save produces.
            string texNotice = TacticalSceneText.BimCapsuleTexturesOverCap(1, 16.0 / (1024 * 1024));
            string animNotice = TacticalSceneText.BimCapsuleAnimOverCap(1, 16.0 / (1024 * 1024));
            // The quad must lose both texture and UVs yet keep OriginalRgba byte-for-byte equal to
            // the source entry, and the skin must come back static.
            bool capOk = quadCapped is not null && quadCapped.Texture is null && quadCapped.TexCoords is null
                && qe is not null && quadCapped.OriginalRgba.SequenceEqual(qe.OriginalRgba)
                && skinCapped is not null && skinCapped.VertexAnimation is null
                && notices.Contains(texNotice) && notices.Contains(animNotice);
            check("Gate02_Asset1118_CapsuleCapFallback", capOk,
                $"超過上限：四邊形貼圖 {(quadCapped?.Texture is null ? "未存（平均色 " + string.Join(",", quadCapped?.OriginalRgba ?? Array.Empty<byte>()) + "）" : "仍存")}" +
                $"、蒙皮動畫 {(skinCapped?.VertexAnimation is null ? "未存（靜態）" : "仍存")}；提示 {notices.Count} 則：{string.Join(" ", notices)}");

            // An old-format capsule (no extras) still loads; a tampered texture record is rejected.
            string json = File.ReadAllText(GetProjectBimCapsuleCachePath(projPath), Encoding.UTF8);
            // The JSON of the full save at projPath is the base for both the old-format and the
            // tampered variants.
            var oldRoot = JsonNode.Parse(json)!;
            foreach (var model in oldRoot["models"]!.AsArray())
            {
                // Removing ExtrasSha256Hex together with the extras makes the record look as if it
                // never had extras.
                foreach (var key in new[] { "Images", "Textures", "Animations", "ExtrasSha256Hex" })
                {
                    model!.AsObject().Remove(key);
                }
            }
            string oldPath = Path.Combine(outDir, "audit_capsule_old.toml");
            // UTF8Encoding(false) writes without a byte-order mark.
            File.WriteAllText(GetProjectBimCapsuleCachePath(oldPath), oldRoot.ToJsonString(), new UTF8Encoding(false));
            var oldLoaded = LoadProjectBimCapsuleCache(oldPath);
            // Both records must load, no mesh may carry a texture, UVs or animation, and the
            // quad's mesh id must still be in the first record.
            bool oldOk = oldLoaded.Count == 2
                && oldLoaded.SelectMany(r => r.Item2.Meshes).All(m => m.Texture is null && m.TexCoords is null && m.VertexAnimation is null)
                && qe is not null
                && oldLoaded[0].Item2.Meshes.Any(m => m.Id == qe.Id);

            var tampered = JsonNode.Parse(json)!;
            // If the first model has no Textures array this stays null, and the gate fails through
            // the firstTexture check below.
            var firstTexture = tampered["models"]![0]!["Textures"]?[0];
            if (firstTexture is not null)
            {
                // Unlike the old-format variant, this record keeps its ExtrasSha256Hex. The gate
                // expects only this record to be dropped, so only the skin's record is left and
                // the count is 1.
                firstTexture["Uv"] = Convert.ToBase64String(new byte[32]);
            }
            string tamperPath = Path.Combine(outDir, "audit_capsule_tamper.toml");
            File.WriteAllText(GetProjectBimCapsuleCachePath(tamperPath), tampered.ToJsonString(), new UTF8Encoding(false));
            var tamperLoaded = LoadProjectBimCapsuleCache(tamperPath);
            check("Gate02_Asset1118_CapsuleOldFormatAndTamper", oldOk && firstTexture is not null && tamperLoaded.Count == 1,
                $"舊版膠囊：讀入 {oldLoaded.Count} 筆、貼圖與動畫 {(oldOk ? "皆無" : "不符")}；竄改貼圖座標之紀錄 {(tamperLoaded.Count == 1 ? "已拒絕" : $"仍讀入（{tamperLoaded.Count} 筆）")}");
        }

        /// <summary>
        /// The imports run in a fixed order: quad, then skin, then the reload and hot-swap gates,
        /// which reuse both node names.
        /// </summary>
        private async Task RunBimAssetSceneGatesAsync(string outDir, Action<string, bool, string> check)
        {
            // The imports run while the 3D editor page is shown.
            {
                var originW = Scene.WorldCenterOrigin;
                // Maps the scene's world-centre origin (X, Y, Z) to (X, Z, −Y) for the written
                // glTF root. The model then lands at the scene origin, and the gate expects
                // WasOutlierCentered to be false.
                double[] rootT = [originW.X, originW.Z, -originW.Y];
                var auditPng = Path.Combine(outDir, "AuditDeskQuad.gltf");

                ShowPage(4);
                // Awaiting an empty action at ApplicationIdle lets the page switch finish its
                // queued work before the import starts.
                await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);

                // ---- Gate 02: a textured quad imports as its own node with a 2×2 texture; the texels
                // sampled at its four UVs must match the expected corner colours, and clipping along
                // the element must keep the UVs tracking the corners.
                var deskPng = WriteAuditUvQuad(auditPng, "AuditDeskQuad", rootT, [1, 1, 1, 1]);
                var quadImport = Scene.ImportExternalBimModelToScene(deskPng);
                // Node found by name substring; an empty name makes the later texture and vertex
                // lookups return nothing, failing the gate.
                var quadNodeName = quadImport.TacticalMeshes.FirstOrDefault(m => m.Name.Contains("AuditDeskQuad", StringComparison.Ordinal))?.Name ?? "";
                (BitmapSource? Texture, Point3D[] Corners, Point[] Uvs) quadInfo = Scene.BimNodeTextureInfo(quadNodeName);
                bool brushOk = false;
                if (quadInfo.Texture is { PixelWidth: 2, PixelHeight: 2 } qb && quadInfo.Uvs.Length == 4)
                {
                    // Converting to Bgra32 gives four bytes per texel, so a 2×2 image is 16 bytes
                    // with a stride of 8 (2 px × 4 bytes).
                    var q32 = new FormatConvertedBitmap(qb, PixelFormats.Bgra32, null, 0);
                    var qPx = new byte[16];
                    q32.CopyPixels(qPx, 8, 0);
                    brushOk = Enumerable.Range(0, 4).All(i =>
                    {
                        var want = AuditQuadTexels[AuditQuadCornerTexel[i]];
                        var got = TexelAt(qPx, 2, 2, quadInfo.Uvs[i].X, quadInfo.Uvs[i].Y);
                        return got == want;
                    });
                }
                // Each UV must follow u = 0.5 + x/1000 and v = 0.5 − y/1000 within 1e-6; for
                // example a corner at (500, −500) must carry UV (1, 1). The rule needs at least
                // four corners and one UV per corner.
                var uvsTrackCorners = ((BitmapSource? Texture, Point3D[] Corners, Point[] Uvs) i) =>
                    i.Uvs.Length == i.Corners.Length && i.Corners.Length >= 4
                    && Enumerable.Range(0, i.Corners.Length).All(k =>
                        Math.Abs(i.Uvs[k].X - (0.5 + i.Corners[k].X / 1000.0)) < 1e-6
                        && Math.Abs(i.Uvs[k].Y - (0.5 - i.Corners[k].Y / 1000.0)) < 1e-6);
                bool uvOk = uvsTrackCorners(quadInfo);
                bool clipOk = Scene.SetClipAlongElement("AuditDeskQuad", true, false);
                (BitmapSource? Texture, Point3D[] Corners, Point[] Uvs) clipInfo = Scene.BimNodeTextureInfo(quadNodeName);
                // Clipping must add seam vertices (more than four corners), and the UVs of those
                // new vertices must still obey the linear rule, which shows they were interpolated
                // at the cut.
                bool clipSeamOk = clipInfo.Corners.Length > 4 && uvsTrackCorners(clipInfo);
                // Clears the clip; afterwards the node should be back to its four UVs.
                Scene.SetClip(SceneView.ClipAxis.None, 0.5, false);
                (BitmapSource? Texture, Point3D[] Corners, Point[] Uvs) unclippedInfo = Scene.BimNodeTextureInfo(quadNodeName);
                check("Gate02_Asset1118_DesktopTextureAndClip",
                    !quadImport.WasOutlierCentered && quadInfo.Texture is not null && brushOk && uvOk
                    && clipOk && clipSeamOk && unclippedInfo.Uvs.Length == 4,
                    $"原生座標落座 {!quadImport.WasOutlierCentered}；" +
                    $"貼圖筆刷 {(quadInfo.Texture is null ? "無" : $"{quadInfo.Texture.PixelWidth}×{quadInfo.Texture.PixelHeight}")}" +
                    $"、四角取色 {(brushOk ? "符合" : "不符")}、UV 與位置一致 {uvOk}；" +
                    $"沿構件剖切後頂點 {clipInfo.Corners.Length}／UV {clipInfo.Uvs.Length}（切點 UV 內插一致 {clipSeamOk}）；" +
                    $"取消剖切 UV {unclippedInfo.Uvs.Length}");

                // ---- Gate 02: a skinned model with a 1 s clip; sampling at 0.5 s and 1.0 s must shift
                // each of its 6 vertices by the expected 45° / 90° offsets, and t=0 restores the rest pose.
                string skinPng = WriteAuditSkin(Path.Combine(outDir, "AuditDeskSkin.gltf"), "AuditDeskSkin", rootT);
                var skinImport = Scene.ImportExternalBimModelToScene(skinPng);
                string skinNodeName = skinImport.TacticalMeshes.FirstOrDefault(m => m.Name.Contains("AuditDeskSkin", StringComparison.Ordinal))?.Name ?? "";
                // Takes the last matching animation, so among several clips containing the model
                // name the most recently listed one is used.
                var clip = Scene.Animations.LastOrDefault(a => a.LocalizedName != null && a.DisplayName.Contains(skinImport.ModelName, StringComparison.Ordinal));
                List<string> clipDetails = [$"動畫清單 {(clip is null ? "無" : $"「{clip.DisplayName}」，長 {clip.Duration:F2} s")}、已選取 {ReferenceEquals(CurrentAnim, clip)}"];
                // The import is expected to have selected this clip already, and its duration must
                // be 1.0 s within 1e-12.
                bool skinOk = clip is not null && ReferenceEquals(CurrentAnim, clip) && Math.Abs(clip.Duration - 1.0) < 1e-12;
                double maxPbErr = 0;
                if (clip is not null)
                {
                    // t=0 is the rest pose; t=0.5 s and t=1.0 s sample 45° and 90°.
                    Scene.Apply(clip, 0);
                    // Rest positions at t=0, the baseline each sampled frame is differenced
                    // against.
                    var rest = Scene.NodeCurrentVertices(skinNodeName);
                    foreach (var (t, deg) in new[] { (0.5, 45.0), (1.0, 90.0) })
                    {
                        Scene.Apply(clip, t);
                        var now = Scene.NodeCurrentVertices(skinNodeName);
                        // Any vertex count other than six fails the gate and stops sampling, so no
                        // error is recorded for that frame.
                        if (now.Length != 6 || rest.Length != 6) { skinOk = false; break; }
                        for (int k = 0; k < 6; k++)
                        {
                            // The expected shift for vertex k takes the angle in radians, e.g. 45°
                            // becomes π/4 ≈ 0.7854.
                            var (ex, ey, ez) = AuditSkinExpectedShift(k, deg * Math.PI / 180.0);
                            var d = now[k] - rest[k];
                            // Keeps the largest single-axis deviation over all vertices and both
                            // sample times.
                            maxPbErr = Math.Max(maxPbErr, Math.Max(Math.Abs(d.X - ex), Math.Max(Math.Abs(d.Y - ey), Math.Abs(d.Z - ez))));
                        }
                        clipDetails.Add($"t={t:0.0} s 頂點 4 位移 ({(now[4] - rest[4]).X:F4},{(now[4] - rest[4]).Y:F4},{(now[4] - rest[4]).Z:F4})");
                    }
                    // Returns the clip to the rest pose so later gates see unanimated vertices.
                    Scene.Apply(clip, 0);
                    // The 1e-4 bound is the error reported in metres in the details.
                    skinOk &= maxPbErr < 1e-4;
                }

                check("Gate02_Asset1118_DesktopAnimPlayback", skinOk, string.Join("；", clipDetails) + $"；最大誤差 {maxPbErr:E2} m");

                // ---- Gate 02: reload and hot-swap checks on the two imported nodes.
                await RunBimReloadAndHotSwapGatesAsync(outDir, check, quadNodeName, skinNodeName);
            }
        }

        /// <summary>World-space positions of the named imported node's current vertices — offset by
        /// <see cref="SceneView.WorldCenterOrigin"/>.</summary>
        private Point3D[] SceneNodeWorld(string nodeName)
        {
            var o = Scene.WorldCenterOrigin;
            // The scene returns vertices relative to WorldCenterOrigin; adding the origin per axis
            // turns them into world coordinates.
            return [.. Scene.NodeCurrentVertices(nodeName).Select(p => new Point3D(p.X + o.X, p.Y + o.Y, p.Z + o.Z))];
        }

        // The tender-clause download card and its clauses appear only for the Taiwan market, with the
        // clause heading in the HUD language; a US-jurisdiction project exports neither.
        private static void RunGate21TenderMarket(string outDir, Action<string, bool, string> check, JsonDocument bcEnv, JsonNode appNode)
        {
            // Inserts a US jurisdiction preset after the project header. If the header text does
            // not match exactly, Replace leaves the string unchanged and the inequality check
            // below fails.
            string usToml = Engine3dBracedCutToml.Replace("[project]\nname = \"深開挖 3D\"\n",
                "[project]\nname = \"深開挖 3D\"\n\n[jurisdiction]\npreset = \"us\"\n", StringComparison.Ordinal);
            using var usEnv = JsonDocument.Parse(Native.Run(usToml, outDir, null, null));
            List<string> details = [];
            // The US run must produce an output with a scene property, or the gate fails before
            // any export.
            bool ok = usToml != Engine3dBracedCutToml && usEnv.RootElement.TryGetProperty("scene", out _);
            var headings = new Dictionary<string, string>
            {
                ["zh-TW"] = "# 數位三維場景與逐步代入計算書交付招標規範建議條款",
                ["en"] = "# Suggested tender clauses for 3D scene and step-by-step calculation deliverables",
                ["ja"] = "# 3D シーンと逐次代入計算書の納品に関する入札仕様推奨条項",
            };
            // The Taiwan run uses the caller's environment and must show clauses; the US run must
            // show neither card nor clauses.
            foreach (var (market, env, expectClauses) in new[] { ("TW", bcEnv, true), ("US", usEnv, false) })
            {
                foreach (var lang in new[] { "zh-TW", "en", "ja" })
                {
                    string htmlPath = Path.Combine(outDir, $"tender_{market}_{lang}.html");
                    InteractiveHtml3dExporter.ExportToFile(htmlPath, env.RootElement, appNode,
                        new InteractiveHtml3dExporter.ExportMetadata { ProjectName = "Braced cut", IsLicensed = true, HudLanguage = lang });
                    string html = File.ReadAllText(htmlPath, Encoding.UTF8);
                    using var payload = Engine3dGateChecks.ReadPayload(html);
                    // A missing payload or tenderSpecMd property counts as an empty spec.
                    string spec = payload is not null && payload.RootElement.TryGetProperty("tenderSpecMd", out var specEl)
                        ? specEl.GetString() ?? ""
                        : "";
                    // The download card is detected by the JavaScript call it places in the HTML.
                    bool hasCard = html.Contains("TacticalReviewUi.downloadTenderSpecClauseDoc()", StringComparison.Ordinal);
                    bool headingOk = spec.StartsWith(headings[lang], StringComparison.Ordinal);
                    // For en and ja, the clauses must also mention Traditional Chinese, written in
                    // that HUD language.
                    bool noteOk = lang == "zh-TW" || spec.Contains(lang == "en" ? "Traditional Chinese" : "繁体字中国語", StringComparison.Ordinal);
                    // For the US market, pass needs both no card and an empty spec; heading and
                    // note checks do not apply.
                    bool pass = expectClauses ? hasCard && headingOk && noteOk : !hasCard && spec.Length == 0;
                    ok &= pass;
                    details.Add($"{market} {lang}：{(hasCard ? "有" : "無")}下載卡片、{(spec.Length > 0 ? (headingOk ? "條文標題依介面語言" : "條文標題不符") : "無條文")}{(pass ? "" : "（不符）")}");
                }
            }
            check("Gate21_TenderClausesTwMarketOnly", ok, string.Join("；", details));
        }
    }
}
