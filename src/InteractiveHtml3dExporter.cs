/*
 * Builds one offline HTML page for reviewing a 3D scene, from a result envelope plus export
 * metadata. GenerateSelfContainedHtml runs three steps in order: IsTwMarket, then
 * BuildPayloadJson, then RenderHtmlTemplate. BuildPayloadJson puts metadata, review pins, the
 * terrain grid, earthwork totals, the encoded binary scene, HUD text, textures and colorbars into
 * a single JsonObject, serializes it compactly and hashes it with SHA-256. RenderHtmlTemplate
 * embeds that JSON in a script element, shows part of the hash in the verification seal and wires
 * buttons to generated engine and review scripts. The licensed flag and the market flag switch the
 * trial overlays and the tender clause card on or off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio
{
    /// <summary>
    /// 自包含離線 3D 互動審查網頁匯出器（單一 .html 檔）
    /// </summary>
    public static class InteractiveHtml3dExporter
    {
        /// <summary>
        /// Traditional Chinese heading of the tender clause document. TenderSpecMarkdown uses it as
        /// the top heading for most languages, and quotes it as the source title for "en" and "ja".
        /// </summary>
        private const string TenderSpecTitleZh = "數位三維場景與逐步代入計算書交付招標規範建議條款";
        /// <summary>
        /// Markdown body of the clauses, with CRLF line breaks. TenderSpecMarkdown appends it
        /// unchanged for every language, so only the heading around it is localized.
        /// </summary>
        private const string TenderSpecBodyZh = "> 適用對象：公共工程主辦機關、園區開發商業主及專案管理顧問（PCM）納入工程技術服務契約或統包招標須知補充條款。\r\n\r\n### 第 X 條\u3000數位三維場景與逐步代入計算書交付標準\r\n1. **免安裝離線三維互動場景交付**：得標廠商於提送基本設計、細部設計、水土保持計畫、出流管制計畫及竣工圖說時，應一併交付「單一檔案百分之百離線自包含（零外部雲端依賴）之硬體加速三維場景互動網頁檔（.html）」，供機關審查委員與後續養護人員直接以標準瀏覽器檢視全區地形分階整地、聯外道路、排水系統、滯洪沉砂設施、建築量體對位與地下基礎地錨空間關係，不得要求機關另行採購安裝特定商業三維檢視軟體。\r\n2. **地下空間防越界與管線碰撞檢核**：凡涉及預力地錨、土釘、排樁或深開挖支撐者，三維交付模型須包含地籍界線鉛直檢核光幕與施工鑽孔偏斜包絡圓錐（一般土層至少 2%、卵礫石層至少 3%），確認無未經同意穿入私有鄰地或公有道路淺層民生管線帶，並檢附轉角地錨防碰撞錯層明細。\r\n3. **逐步代入驗算之可稽核性**：所有水文洪峰、渠道水理、滯洪演算、邊坡穩定安全係數與擋土結構配筋計算書，均須展開完整規範條號、公式符號與數值逐步代入過程，並附數位防偽查驗雜湊指紋，確保審查過程零黑箱幻覺。\r\n4. **三維空間鎖點審查與三欄式追蹤消項**：交付之三維場景應內建高對比審查委員大字體模式、水平投影平距與鉛直淨高鎖點量測尺及三維錨點插旗批註匯出功能；複審時廠商應檢附「一審問題視角、修正前後計算數據對照、二審改善後同視角」之標準三欄式審查意見辦理情形回覆書。";

        /// <summary>
        /// Budget in raw PNG bytes for all embedded BIM textures together: 16 × 1024 × 1024 =
        /// 16777216, which is 16 MiB. Base64 embedding makes the text in the page roughly a third
        /// larger than this.
        /// </summary>
        internal const long MaxEmbeddedBimTextureBytes = 16777216L;

        /// <summary>
        /// WebGL REPEAT wrap-mode value. A texture whose S and T wrap both equal it gets no
        /// explicit "w" entry in AppendBimTextures.
        /// </summary>
        private const int GlRepeat = 10497;

        /// <summary>
        /// Returns null when no ortho drape is attached or when embedding it is permitted.
        /// Otherwise it returns the fixed notice that the image is not embedded.
        /// </summary>
        internal static string DescribeOrthoEmbedding(ExportMetadata meta)
        {
            if (meta.OrthoDrape == null || meta.OrthoDrape.EmbeddingInExportPermitted)
            {
                return null;
            }
            return Engine3dText.NlscNotEmbedded;
        }

        /// <summary>
        /// Produces the complete HTML text in memory. The payload hash from BuildPayloadJson is
        /// passed on so the seal can display it.
        /// </summary>
        public static string GenerateSelfContainedHtml(JsonElement? envelopeRoot, JsonNode workingJson, ExportMetadata meta)
        {
            // Computed once and passed to both later steps, so the payload's tenderSpecMd and the
            // page's tender card always agree.
            bool twMarket = IsTwMarket(envelopeRoot);
            // Throws InvalidOperationException when the envelope yields no scene meshes, so no
            // HTML is produced for an envelope without a run.
            var (json, sha256Hex) = BuildPayloadJson(envelopeRoot, workingJson, meta, twMarket);
            return RenderHtmlTemplate(json, sha256Hex, meta, twMarket);
        }

        public static void ExportToFile(string filePath, JsonElement? envelopeRoot, JsonNode workingJson, ExportMetadata meta)
        {
            // The whole page is built before any directory or file is touched, so a failed build
            // leaves the disk unchanged.
            string html = GenerateSelfContainedHtml(envelopeRoot, workingJson, meta);
            // A bare file name gives an empty directory part. Creation is then skipped and the
            // file is written relative to the current directory.
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Writes UTF-8 with a byte order mark, because the true flag asks UTF8Encoding to emit
            // one. An existing file at the path is overwritten.
            File.WriteAllText(filePath, html, new UTF8Encoding(true));
        }

        /// <summary>
        /// Decides whether Taiwan-market content is included. A missing envelope, or one without an
        /// object at results.jurisdiction, counts as Taiwan.
        /// </summary>
        internal static bool IsTwMarket(JsonElement? envelopeRoot)
        {
            // Walks results → jurisdiction one level at a time and checks each is a JSON object.
            // Any other shape falls through to the default below.
            if (envelopeRoot is JsonElement root
                && root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Object
                && results.TryGetProperty("jurisdiction", out var jurisdiction) && jurisdiction.ValueKind == JsonValueKind.Object)
            {
                // Once a jurisdiction object exists, the answer is true only when profile.preset
                // is exactly "tw". A missing profile or preset gives false.
                return jurisdiction.TryGetProperty("profile", out var profile)
                    && profile.ValueKind == JsonValueKind.Object
                    && profile.TryGetProperty("preset", out var preset)
                    && preset.GetString() == "tw";
            }
            // Reached when the envelope is null, is not an object, or lacks results.jurisdiction.
            return true;
        }

        /// <summary>
        /// Assembles the payload the browser script reads. Pins and the earthwork section are each
        /// added only when there is data for them; the terrain grid and intrinsic diffs are
        /// conditional too. The scene package must exist with at least one mesh, or the method
        /// throws. Returns the compact JSON and the lowercase hex SHA-256 of its UTF-8 bytes.
        /// </summary>
        private static (string Json, string Sha256Hex) BuildPayloadJson(JsonElement? envelopeRoot, JsonNode workingJson, ExportMetadata meta, bool twMarket)
        {
            // Basic header fields copied straight from metadata. RegulationBadges is enumerated
            // here, so it must not be null.
            var root = new JsonObject
            {
                ["projectName"] = meta.ProjectName,
                ["location"] = meta.Location,
                ["engineer"] = meta.Engineer,
                ["exportDate"] = meta.ExportDate,
                ["totalChecks"] = meta.TotalChecks,
                ["passedChecks"] = meta.PassedChecks,
                ["failedChecks"] = meta.FailedChecks,
                ["undeterminedChecks"] = meta.UndeterminedChecks,
                ["defaultReviewerLargeFont"] = meta.DefaultReviewerLargeFontMode,
                ["regulations"] = new JsonArray(meta.RegulationBadges.Select(r => (JsonNode)JsonValue.Create(r)).ToArray())
            };

            // Diffs are written as a flat string-to-string object keyed like the source
            // dictionary. Nothing is written when the dictionary is null or empty.
            var diffs = meta.IntrinsicAmethystDiffs;
            if (diffs != null && diffs.Count > 0)
            {
                var diffObj = new JsonObject();
                foreach (var kv in diffs)
                {
                    diffObj[kv.Key] = kv.Value;
                }
                root["intrinsicDiffs"] = diffObj;
            }

            // Each pin is flattened into short JSON keys. The local ratio and world coordinates
            // become three-element arrays, in U/V/W and E/N/Z order.
            var pins = meta.InitialReviewPins;
            if (pins != null && pins.Count > 0)
            {
                var pinArr = new JsonArray();
                foreach (var pin in pins)
                {
                    var pinObj = new JsonObject();
                    pinObj["pinId"] = pin.PinId;
                    pinObj["reviewer"] = pin.ReviewerName;
                    pinObj["group"] = pin.ReviewerDivision;
                    pinObj["metric"] = pin.LinkedMetricLabel;
                    pinObj["comment"] = pin.CommentText;
                    pinObj["elementId"] = pin.ElementId;
                    pinObj["elementName"] = pin.ElementName;
                    pinObj["localRatio"] = new JsonArray(pin.LocalNormU, pin.LocalNormV, pin.LocalNormW);
                    pinObj["worldCoords"] = new JsonArray(pin.WorldE, pin.WorldN, pin.WorldZ);
                    // Every pin gets the same constant relPt of [0, 0, 2], whatever its data.
                    pinObj["relPt"] = new JsonArray(0d, 0d, 2d);
                    pinArr.Add(pinObj);
                }
                root["initialReviewPins"] = pinArr;
            }

            // Stays null unless the envelope has a "scene" object. The mesh check below turns that
            // null into an exception.
            TacticalBinarySceneCodec.TacticalScenePackage pkg = null;
            if (envelopeRoot is JsonElement env && env.ValueKind == JsonValueKind.Object)
            {
                if (env.TryGetProperty("scene", out var sceneEl) && sceneEl.ValueKind == JsonValueKind.Object)
                {
                    // Builds the binary scene package from the scene element, the external BIM
                    // meshes, the quantization setting and the poses read from the same scene
                    // element.
                    pkg = TacticalBinarySceneCodec.BuildFromEnvelopeScene(sceneEl, meta.ExternalBimMeshes, meta.QuantizationBits, Engine3dStaticMoment.Poses(sceneEl));
                }
                if (env.TryGetProperty("map", out var mapEl) && mapEl.ValueKind == JsonValueKind.Object)
                {
                    // Adds a "terrain" entry only when the map holds a flood grid or a DEM.
                    ExtractTerrainAndFloodGrid(mapEl, root);
                }
                // Earthwork totals are read from results.earthwork. Only numeric values are used,
                // and each is rounded to two decimals by R2.
                if (env.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Object
                    && results.TryGetProperty("earthwork", out var earthwork) && earthwork.ValueKind == JsonValueKind.Object)
                {
                    var earthObj = new JsonObject();
                    if (earthwork.TryGetProperty("cut_m3", out var cut) && cut.ValueKind == JsonValueKind.Number)
                    {
                        earthObj["cutM3"] = R2(cut.GetDouble());
                    }
                    if (earthwork.TryGetProperty("fill_m3", out var fill) && fill.ValueKind == JsonValueKind.Number)
                    {
                        earthObj["fillM3"] = R2(fill.GetDouble());
                    }
                    // Omits the earthwork section entirely when neither cut_m3 nor fill_m3 was a
                    // number.
                    if (earthObj.Count > 0)
                    {
                        root["earthwork"] = earthObj;
                    }
                }
            }

            // A package with zero meshes gets the same treatment as a missing one: the export
            // stops with the "run first" message.
            if (pkg == null || pkg.Meshes.Count == 0)
            {
                throw new InvalidOperationException(ExportText.Html3dNeedRun);
            }

            // By this point a scene object must exist, because the package above could only be
            // built from it. The lookup is repeated only to get the element into scope.
            JsonElement scene = default;
            if (envelopeRoot is JsonElement envScene && envScene.ValueKind == JsonValueKind.Object
                && envScene.TryGetProperty("scene", out var sceneProp))
            {
                scene = sceneProp;
            }
            // Runs before the package is encoded on the next lines, so any changes it makes to the
            // meshes, such as stress ratios, come before encoding.
            AppendEngine3dPayload(root, pkg, meta, scene);

            // The scene's geometry goes into the payload as one Base64 string. The origin follows
            // as three rounded numbers.
            root["binarySceneB64"] = TacticalBinarySceneCodec.EncodeToBase64(pkg);
            // Origin values are rounded to two decimals. Non-finite values become 0 through R2.
            root["originX"] = R2(pkg.OriginE);
            root["originY"] = R2(pkg.OriginN);
            root["originZ"] = R2(pkg.OriginZ);
            // Only Taiwan-market exports carry the tender clause Markdown. A null HUD language
            // falls back to zh-TW, which gets the Chinese-only heading.
            if (twMarket)
            {
                root["tenderSpecMd"] = TenderSpecMarkdown(meta.HudLanguage ?? "zh-TW");
            }

            // Compact output matters for two things. The hash below covers exactly this text, and
            // RenderHtmlTemplate detects "orthoDrape" by searching for the key directly followed
            // by a colon.
            string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            // Hex digest of the compact JSON, lowercased, 64 characters long. It is taken before
            // RenderHtmlTemplate escapes "</" sequences for embedding.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
            return (json, hash);
        }

        /// <summary>
        /// Chooses the heading for the clause Markdown. "en" and "ja" get a translated heading plus
        /// a note that the clauses follow in Traditional Chinese. Every other value, including
        /// zh-TW, gets the Chinese title alone. The body is the same in all cases.
        /// </summary>
        private static string TenderSpecMarkdown(string lang)
        {
            switch (lang)
            {
                case "en":
                    return "# Suggested tender clauses for 3D scene and step-by-step calculation deliverables\n\n> The clauses below are in Traditional Chinese (original title: " + TenderSpecTitleZh + ").\n\n" + TenderSpecBodyZh;
                case "ja":
                    return "# 3D シーンと逐次代入計算書の納品に関する入札仕様推奨条項\n\n> 以下の条項は繁体字中国語です（原題：" + TenderSpecTitleZh + "）。\n\n" + TenderSpecBodyZh;
                default:
                    return "# " + TenderSpecTitleZh + "\n\n" + TenderSpecBodyZh;
            }
        }

        /// <summary>
        /// 取淹水格網（無則取 DEM），抽稀至最多 128 格並以中心為原點寫入 terrain
        /// </summary>
        private static void ExtractTerrainAndFloodGrid(JsonElement mapEl, JsonObject rootObj)
        {
            // Holds the chosen grid. The flood grid takes priority over the DEM, and "found"
            // records whether either one matched.
            JsonElement grid = default;
            bool found = false;
            if (mapEl.TryGetProperty("flood", out var flood) && flood.ValueKind == JsonValueKind.Object
                && flood.TryGetProperty("grid", out var floodGrid) && floodGrid.ValueKind == JsonValueKind.Object)
            {
                grid = floodGrid;
                found = true;
            }
            else if (mapEl.TryGetProperty("dem", out var dem) && dem.ValueKind == JsonValueKind.Object)
            {
                grid = dem;
                found = true;
            }
            if (!found)
            {
                return;
            }

            // Each of ncols, nrows, x0, y0, cell and z must exist. GetProperty throws when a key
            // is absent, and the Get calls throw when a value is of the wrong kind.
            int ncols = grid.GetProperty("ncols").GetInt32();
            int nrows = grid.GetProperty("nrows").GetInt32();
            double x0 = grid.GetProperty("x0").GetDouble();
            double y0 = grid.GetProperty("y0").GetDouble();
            double cell = grid.GetProperty("cell").GetDouble();
            // A grid one cell wide or one cell tall produces no terrain entry at all.
            if (ncols <= 1 || nrows <= 1)
            {
                return;
            }

            // Stride so the longer side ends up with at most 128 samples. Example: 300 × 200 gives
            // ceil(300/128) = 3. Grids of 128 or fewer cells per side keep a step of 1.
            int step = Math.Max(1, (int)Math.Ceiling(Math.Max(ncols, nrows) / 128d));
            // Ceiling division: 300 columns at step 3 give (300+2)/3 = 100 output columns. 200
            // rows give 202/3 = 67 output rows.
            int outCols = (ncols + step - 1) / step;
            int outRows = (nrows + step - 1) / step;
            // Centre of the full grid's extent in world units. The output origin is shifted by it
            // so the terrain is centred on zero.
            double centerX = Math.Round(x0 + ncols * cell * 0.5, 2);
            double centerY = Math.Round(y0 + nrows * cell * 0.5, 2);
            // Non-numeric entries, such as JSON nulls, become NaN. They then come out as null in
            // the output array.
            double[] z = grid.GetProperty("z").EnumerateArray()
                .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN)
                .ToArray();

            var zArr = new JsonArray();
            for (int row = 0; row < outRows; row++)
            {
                // Samples take the top-left cell of each block and are clamped to the last row.
                // With 200 rows and step 3, output row 66 reads source row 198.
                int srcRow = Math.Min(nrows - 1, row * step);
                for (int col = 0; col < outCols; col++)
                {
                    int srcCol = Math.Min(ncols - 1, col * step);
                    // The source z array is read row-major, with ncols values per row.
                    double value = z[srcRow * ncols + srcCol];
                    zArr.Add(double.IsNaN(value) ? null : JsonValue.Create(R2(value)));
                }
            }

            // Writes the decimated grid. x0 and y0 are offsets from the centre; for a 300-column
            // grid they give x0 = -150 × cell. The cell size grows by the step.
            rootObj["terrain"] = new JsonObject
            {
                ["ncols"] = outCols,
                ["nrows"] = outRows,
                ["x0"] = R2(x0 - centerX),
                ["y0"] = R2(y0 - centerY),
                ["cell"] = R2(cell * step),
                ["z"] = zArr
            };
        }

        /// <summary>
        /// Rounds to two decimals with Math.Round's default midpoint-to-even rule; for example,
        /// 12.3456 becomes 12.35. NaN and infinities become 0 so the JSON always holds a finite
        /// number.
        /// </summary>
        private static double R2(double v)
        {
            if (!double.IsNaN(v) && !double.IsInfinity(v))
            {
                return Math.Round(v, 2);
            }
            return 0d;
        }

        /// <summary>
        /// Adds the engine-facing data to the payload: per-mesh stress ratios and scalar fields,
        /// notes, localized node labels, the HUD string table, the ortho drape, colorbars and
        /// member cards. Scene-derived data comes from Engine3dSceneData, while metadata colorbars
        /// and member slots take priority over the scene's own when they are supplied. Each section
        /// is written only when it has entries.
        /// </summary>
        private static void AppendEngine3dPayload(JsonObject rootObj, TacticalBinarySceneCodec.TacticalScenePackage pkg, ExportMetadata meta, JsonElement scene)
        {
            string lang = meta.HudLanguage ?? "zh-TW";
            Engine3dSceneData sceneData = Engine3dSceneData.Parse(scene, lang);
            // For languages other than zh-TW, when the scene gave no node labels, labels are
            // filled from the project TOML for the distinct mesh names.
            if (lang != "zh-TW" && sceneData.NodeLabels.Count == 0 && !string.IsNullOrWhiteSpace(meta.ProjectToml))
            {
                sceneData.FillNodeLabelsFromCore(pkg.Meshes.Select(m => m.Name).Distinct(), meta.ProjectToml);
            }

            // A non-null metadata value replaces the scene's value completely; the two are not
            // merged.
            var colorbars = meta.Colorbars ?? sceneData.Colorbars;
            var members = meta.MemberSlots ?? sceneData.Members;

            // Copies the scene's per-member ratio onto every mesh with that name. Several meshes
            // can share a name and so receive the same value.
            foreach (var mesh in pkg.Meshes)
            {
                if (sceneData.MemberDc.TryGetValue(mesh.Name, out double dc))
                {
                    mesh.StressRatio = dc;
                }
            }

            if (sceneData.Fields.Count > 0)
            {
                var fieldsObj = new JsonObject();
                foreach (var mesh in pkg.Meshes)
                {
                    // A field is used only when it has one value per vertex. Vertices are xyz
                    // triples, so 4 vertices mean 12 floats and need exactly 4 values.
                    if (sceneData.Fields.TryGetValue(mesh.Name, out var field) && field.Item2.Length * 3 == mesh.RelativeVertices.Length)
                    {
                        var (quantity, values, min, max) = field;
                        // Cut/fill fields get a symmetric range. With min -3.2 and max 1.5 the
                        // stored max is 3.2. Other quantities use their own max.
                        double range = quantity == "cut_fill" ? Math.Max(Math.Abs(min), Math.Abs(max)) : max;
                        // The output is keyed by mesh Id even though the lookup used mesh Name.
                        // Values are rounded to three decimals, and non-finite ones are stored as
                        // 0.
                        fieldsObj[mesh.Id] = new JsonObject
                        {
                            ["q"] = quantity,
                            ["max"] = range,
                            ["v"] = new JsonArray(values.Select(v => (JsonNode)JsonValue.Create(float.IsFinite(v) ? Math.Round((double)v, 3) : 0d)).ToArray())
                        };
                    }
                }
                if (fieldsObj.Count > 0)
                {
                    rootObj["fields"] = fieldsObj;
                }
            }

            // Notes are gathered in a fixed order: moment labels, unexported BIM animations,
            // skipped textures, then the scene's own notes.
            var notes = new List<string>();
            var momentLabels = Engine3dStaticMoment.Labels(scene, lang);
            if (momentLabels.Count > 0)
            {
                // Uses the plural table key when there is more than one label. Labels are joined
                // with "; " for English and a full-width semicolon for all other languages.
                notes.Add(SandboxHtmlText.Table(lang)[momentLabels.Count > 1 ? "shownAtEach" : "shownAt"]
                    + string.Join(lang == "en" ? "; " : "；", momentLabels));
            }
            // Produces one note per distinct model and clip pair among external BIM meshes with at
            // least two frames. The frame count shown comes from the first animation in each
            // group.
            notes.AddRange(pkg.Meshes
                .Where(m => m.IsExternalBim && m.VertexAnimation?.Frames != null && m.VertexAnimation.Frames.Length >= 2)
                .Select(m => m.VertexAnimation)
                .GroupBy(a => (a.ModelName, a.ClipName))
                .Select(g => Engine3dText.BimAnimNotExported(g.Key.ModelName, g.Key.ClipName, g.First().Frames.Length, lang)));

            // Must run before the note below, because it returns how many meshes lost their
            // texture to the size budget.
            int skippedTextures = AppendBimTextures(rootObj, pkg);
            if (skippedTextures > 0)
            {
                // The limit is shown in MiB: 16777216 / 1048576 = 16.
                notes.Add(Engine3dText.BimTexNotEmbedded(skippedTextures, MaxEmbeddedBimTextureBytes / (1024d * 1024d), lang));
            }
            notes.AddRange(sceneData.Notes);
            if (notes.Count > 0)
            {
                rootObj["notes"] = new JsonArray(notes.Select(n => (JsonNode)JsonValue.Create(n)).ToArray());
            }

            // Node labels are emitted only for languages other than zh-TW. The check against
            // labelsObj keeps each mesh name to a single entry.
            if (lang != "zh-TW" && sceneData.NodeLabels.Count > 0)
            {
                var labelsObj = new JsonObject();
                foreach (var mesh in pkg.Meshes)
                {
                    if (sceneData.NodeLabels.ContainsKey(mesh.Name) && !labelsObj.ContainsKey(mesh.Name))
                    {
                        labelsObj[mesh.Name] = sceneData.NodeLabel(mesh.Name, lang);
                    }
                }
                if (labelsObj.Count > 0)
                {
                    rootObj["nodeLabels"] = labelsObj;
                }
            }

            // Starts from the whole HTML text table for the language and then adds engine-specific
            // strings under their own keys.
            var hud = new JsonObject();
            foreach (var kv in SandboxHtmlText.Table(lang))
            {
                hud[kv.Key] = kv.Value;
            }
            // These SceneViewText members take no language argument, so they run inside InLang.
            // The lambda returns 0 only because InLang needs a value.
            InLang(lang, () =>
            {
                string[] overlayNames = SceneViewText.OverlayModeNames();
                for (int idx = 0; idx < overlayNames.Length; idx++)
                {
                    // Overlay names become keys ov0, ov1 and so on, in array order.
                    hud["ov" + idx.ToString(CultureInfo.InvariantCulture)] = overlayNames[idx];
                }
                foreach (var (folderId, _) in TacticalBinarySceneCodec.StandardTreeFolders)
                {
                    // One key per standard tree folder: "f" followed by the folder id.
                    hud["f" + folderId] = SceneViewText.FolderTitle(folderId);
                }
                hud["trialWm"] = SceneViewText.TrialWatermark;
                return 0;
            });
            // These Engine3dText helpers take the language directly and need no InLang switch.
            hud["contour"] = Engine3dText.ContourLegendTemplate(lang);
            hud["cbNoData"] = Engine3dText.ColorbarNoData(lang);
            hud["cardNoData"] = Engine3dText.MemberNoData(lang);
            hud["nu"] = Engine3dText.MemberDesignAxial(lang);
            hud["nall"] = Engine3dText.MemberAllowableAxial(lang);
            hud["verdictPass"] = Engine3dText.VerdictPass(lang);
            hud["verdictFail"] = Engine3dText.VerdictFail(lang);
            hud["verdictNA"] = Engine3dText.VerdictUndetermined(lang);
            rootObj["hudText"] = hud;

            var ortho = meta.OrthoDrape;
            if (ortho != null)
            {
                // EncodeForExport may return no value. The drape is then left out, and so is the
                // ortho toggle in the page.
                var encoded = TacticalOrthoDrapeService.EncodeForExport(ortho);
                if (encoded.HasValue)
                {
                    var (dataUri, _, widthPx, heightPx) = encoded.Value;
                    var (minE, maxE, minN, maxN) = ortho.WorldBounds;
                    var drape = new JsonObject();
                    drape["dataUri"] = dataUri;
                    // Bounds are moved into the package's local frame, in the order [minE, minN,
                    // maxE, maxN]. Example: minE 1000 with origin 990 becomes 10.
                    drape["bounds"] = new JsonArray(minE - pkg.OriginE, minN - pkg.OriginN, maxE - pkg.OriginE, maxN - pkg.OriginN);
                    drape["attribution"] = ortho.AttributionFor(lang);
                    drape["widthPx"] = widthPx;
                    drape["heightPx"] = heightPx;
                    rootObj["orthoDrape"] = drape;
                }
            }

            if (colorbars != null && colorbars.Count > 0)
            {
                var barsObj = new JsonObject();
                // Colorbars are keyed by their integer index written as an invariant string, such
                // as "0" or "1".
                foreach (var (index, spec) in colorbars)
                {
                    // Each stop becomes a pair of position and "#RRGGBB", using two uppercase hex
                    // digits per channel. R 255, G 128, B 0 gives "#FF8000".
                    barsObj[index.ToString(CultureInfo.InvariantCulture)] = new JsonObject
                    {
                        ["title"] = spec.Title,
                        ["unit"] = spec.Unit,
                        ["min"] = spec.Min,
                        ["max"] = spec.Max,
                        ["stops"] = new JsonArray(spec.Stops.Select(s => (JsonNode)new JsonArray(s.Item1, $"#{s.Item2.R:X2}{s.Item2.G:X2}{s.Item2.B:X2}")).ToArray()),
                        ["marks"] = new JsonArray(spec.Marks.Select(m => (JsonNode)new JsonObject { ["v"] = m.Item1, ["label"] = m.Item2 }).ToArray()),
                        ["src"] = spec.Source,
                        ["srcOrig"] = spec.SourceOriginal,
                        ["available"] = spec.Available,
                        ["reason"] = spec.Reason
                    };
                }
                rootObj["colorbars"] = barsObj;
            }

            if (members != null && members.Count > 0)
            {
                var slotsObj = new JsonObject();
                foreach (var mesh in pkg.Meshes)
                {
                    // Member cards are looked up by mesh Name but stored under mesh Id, so every
                    // mesh sharing a name gets the same card.
                    if (members.TryGetValue(mesh.Name, out var card))
                    {
                        slotsObj[mesh.Id] = new JsonObject
                        {
                            ["id"] = card.MemberId,
                            ["section"] = card.Section,
                            ["levelText"] = card.LevelText,
                            ["nuText"] = card.NuText,
                            ["nallText"] = card.NallText,
                            ["dc"] = card.Dc,
                            ["dcText"] = card.DcText,
                            ["verdict"] = card.Verdict,
                            ["basis"] = card.Basis,
                            ["basisOrig"] = card.BasisOriginal,
                            ["note"] = card.Note
                        };
                    }
                }
                if (slotsObj.Count > 0)
                {
                    rootObj["memberSlots"] = slotsObj;
                }
            }
        }

        /// <summary>
        /// 內嵌外部 BIM 貼圖（總量上限 16 MiB），回傳因超量而未內嵌之網格數
        /// </summary>
        private static int AppendBimTextures(JsonObject rootObj, TacticalBinarySceneCodec.TacticalScenePackage pkg)
        {
            // Keyed by object reference, so one texture object shared by many meshes is embedded
            // once. Two separate objects with identical pixels are embedded twice.
            var indexByTexture = new Dictionary<TacticalBinarySceneCodec.BimTexture, int>(ReferenceEqualityComparer.Instance);
            var images = new JsonArray();
            var texByMesh = new JsonObject();
            long totalBytes = 0L;
            int skipped = 0;

            // Meshes are handled in package order. Earlier meshes use up the budget first, and a
            // later, smaller texture may still fit after a large one was skipped.
            foreach (var mesh in pkg.Meshes)
            {
                // Only external BIM meshes that are not placement previews can carry a texture.
                if (!mesh.IsExternalBim || mesh.IsPlacementPreview)
                {
                    continue;
                }
                var texture = mesh.Texture;
                if (texture == null)
                {
                    continue;
                }
                float[] uv = mesh.TexCoords;
                // UVs hold 2 floats per vertex and positions hold 3. Example: 4 vertices give 8 ×
                // 3 = 12 × 2, so the lengths agree. Meshes whose lengths disagree are skipped
                // without being counted.
                if (uv == null || uv.Length * 3 != mesh.RelativeVertices.Length * 2)
                {
                    continue;
                }

                if (!indexByTexture.TryGetValue(texture, out int imageIndex))
                {
                    // The budget compares raw PNG byte counts, not the longer Base64 text.
                    byte[] png = texture.Png();
                    // A texture that would push the total past 16 MiB is not embedded, and its
                    // mesh gets no entry. Because it is not cached, each further mesh using it is
                    // checked again and counted again.
                    if (totalBytes + png.Length > MaxEmbeddedBimTextureBytes)
                    {
                        skipped++;
                        continue;
                    }
                    totalBytes += png.Length;
                    // The image index is the texture's position in the "bimImg" array, and it is
                    // stored once per texture in the cache.
                    imageIndex = images.Count;
                    images.Add(JsonValue.Create("data:image/png;base64," + Convert.ToBase64String(png)));
                    indexByTexture[texture] = imageIndex;
                }

                // Each mesh records its image index and its UVs rounded to five decimals.
                var entry = new JsonObject
                {
                    ["i"] = imageIndex,
                    ["uv"] = new JsonArray(uv.Select(v => (JsonNode)JsonValue.Create(Math.Round((double)v, 5))).ToArray())
                };
                // Wrap modes are written only when at least one axis is not REPEAT.
                if (texture.WrapS != GlRepeat || texture.WrapT != GlRepeat)
                {
                    entry["w"] = new JsonArray(texture.WrapS, texture.WrapT);
                }
                if (texture.HasAlpha)
                {
                    entry["a"] = 1;
                }
                texByMesh[mesh.Id] = entry;
            }

            // Both arrays are written together, and only when some mesh received a texture. Images
            // are never added without a mesh entry, so they are also empty otherwise.
            if (texByMesh.Count > 0)
            {
                rootObj["bimImg"] = images;
                rootObj["bimTex"] = texByMesh;
            }
            // Counts meshes, not distinct textures, that were left out because of the budget.
            return skipped;
        }

        /// <summary>
        /// Runs f with the shared UiI18n.CurrentLanguage set to lang, then restores the previous
        /// value in the finally block, even if f throws. Anything else reading that static setting
        /// during the call sees lang.
        /// </summary>
        internal static T InLang<T>(string lang, Func<T> f)
        {
            string previous = UiI18n.CurrentLanguage;
            try
            {
                UiI18n.CurrentLanguage = lang;
                return f();
            }
            finally
            {
                UiI18n.CurrentLanguage = previous;
            }
        }

        private static string Hx(string s)
        {
            // The ampersand is replaced first, so the "&" in entities added by the later
            // replacements is not escaped a second time. Single quotes are left as they are.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Builds the contour and edge selectors for the left dock. Each onchange handler writes
        /// straight into the engine's state object. Contour value -1 means auto, 0 means off, and
        /// 0.5, 1, 2 and 5 are steps in metres. Edge modes are 0, 1 and 2, with 1 preselected.
        /// </summary>
        private static string BuildEngine3dControlsDom(ExportMetadata meta, bool hasOrtho)
        {
            static string H(string s) => WebUtility.HtmlEncode(s);

            string lang = meta.HudLanguage ?? "zh-TW";
            var sb = new StringBuilder();
            sb.Append("<div class=\"sec-hd\">").Append(H(Engine3dText.ContourLabel(lang))).Append(" ‧ ").Append(H(Engine3dText.EdgeLabel(lang))).Append("</div>");
            sb.Append("<div style=\"display:flex;gap:4px;flex-wrap:wrap;margin-bottom:5px;\">");
            sb.Append("<select id=\"contourSelect\" class=\"t-sel\" title=\"").Append(H(Engine3dText.ContourTip(lang))).Append("\" onchange=\"TacticalSandboxEngine.state.contourStep=parseFloat(this.value)\">");
            sb.Append("<option value=\"-1\" selected>").Append(H(Engine3dText.ContourAuto(lang))).Append("</option>");
            sb.Append("<option value=\"0\">").Append(H(Engine3dText.ContourOff(lang))).Append("</option>");
            foreach (string stepText in new[] { "0.5", "1", "2", "5" })
            {
                sb.Append("<option value=\"").Append(stepText).Append("\">").Append(stepText).Append(" m</option>");
            }
            sb.Append("</select>");
            sb.Append("<select id=\"edgeSelect\" class=\"t-sel\" title=\"").Append(H(Engine3dText.EdgeTip(lang))).Append("\" onchange=\"TacticalSandboxEngine.state.edgeMode=parseInt(this.value,10)\">");
            sb.Append("<option value=\"0\">").Append(H(Engine3dText.EdgeOff(lang))).Append("</option>");
            sb.Append("<option value=\"1\" selected>").Append(H(Engine3dText.EdgeStandard(lang))).Append("</option>");
            sb.Append("<option value=\"2\">").Append(H(Engine3dText.EdgeHighContrast(lang))).Append("</option>");
            sb.Append("</select>");
            // The ortho checkbox appears only when the payload has a drape. It starts checked and
            // sets orthoBlend to 1 or 0.
            if (hasOrtho)
            {
                sb.Append("<label class=\"t-btn\" style=\"display:inline-flex;align-items:center;gap:4px\"><input id=\"orthoToggle\" type=\"checkbox\" checked onchange=\"TacticalSandboxEngine.state.orthoBlend=this.checked?1:0\" />").Append(H(Engine3dText.OrthoToggle(lang))).Append("</label>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Fills the HTML template. Localized text comes from SandboxHtmlText through T and TF, and
        /// both HTML-escape what they return. The JSON payload goes into an application/json script
        /// element that the boot script parses. Licensing and market flags choose which blocks are
        /// included: trial banner, screenshot buttons, seal and tender card.
        /// </summary>
        private static string RenderHtmlTemplate(string jsonPayload, string sha256Hex, ExportMetadata meta, bool twMarket)
        {
            // Serializes the string as a quoted JavaScript literal, then escapes it with Hx so it
            // can sit inside a double-quoted onclick attribute. The browser turns &quot; back into
            // quotes before the script runs.
            static string JsStr(string s) =>
                Hx(JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

            string lang = meta.HudLanguage ?? "zh-TW";
            Dictionary<string, string> tx = SandboxHtmlText.Table(lang);
            // Throws KeyNotFoundException if the table lacks the key, so every key the template
            // uses must exist for every language.
            string T(string key) => Hx(tx[key]);
            // Formats with the invariant culture before escaping. The badge and verify title take
            // arguments in the order passed, undetermined, failed.
            string TF(string key, params object[] args) => Hx(string.Format(CultureInfo.InvariantCulture, tx[key], args));

            // Labels 0–2 go to the top bar, labels 3–6 go to the reviewer remote dock, and the
            // watermark goes to the trial SVG. All are escaped with Hx.
            var (buttonLabels, watermark) = InLang(lang, () => (
                new[]
                {
                    SceneViewText.ReviewerMode, SceneViewText.HomeView, SceneViewText.FocusPicked,
                    SceneViewText.RemoteBookmarks, SceneViewText.RemoteSection, SceneViewText.RemoteMeasure, SceneViewText.RemotePin
                }.Select(Hx).ToArray(),
                Hx(SceneViewText.TrialWatermark)));

            string projectName = WebUtility.HtmlEncode(meta.ProjectName);
            string location = WebUtility.HtmlEncode(meta.Location);
            bool hasEngineer = !string.IsNullOrWhiteSpace(meta.Engineer);
            string engineer = hasEngineer ? WebUtility.HtmlEncode(meta.Engineer) : "";
            // Shows "signed by" with the encoded engineer name when one is given, otherwise the
            // not-certified text.
            string certLine = hasEngineer ? T("signedBy") + engineer : T("notCertified");
            // Any "</" in the payload becomes "<\/", so text such as "</script>" cannot close the
            // script element early. JSON.parse reads "\/" back as "/".
            string payload = jsonPayload.Replace("</", "<\\/", StringComparison.Ordinal);
            // With no checks, the badge is omitted and the verify modal shows the no-checks title
            // instead of the counts.
            bool hasChecks = meta.TotalChecks > 0;
            string badgeHtml = hasChecks
                ? "<div class=\"brand-badge\" onclick=\"document.getElementById('verifyModal').style.display='flex'\">\n  " + TF("badge", meta.PassedChecks, meta.UndeterminedChecks, meta.FailedChecks) + "\n</div>"
                : "";
            string verifyTitle = hasChecks
                ? TF("verifyTitle", meta.PassedChecks, meta.UndeterminedChecks, meta.FailedChecks)
                : T("noChecks");
            // The tool count appears only when ToolCount is a positive number. Null or zero uses
            // the generic text.
            string ctaA = meta.ToolCount is int toolCount && toolCount > 0
                ? TF("ctaA", toolCount)
                : T("ctaANoCount");
            // The tender card appears only in Taiwan-market exports, matching the tenderSpecMd
            // payload entry its button relies on.
            string tenderCard = !twMarket ? "" :
                "<div class=\"persona-card\" id=\"tenderCard\">\n        <div class=\"persona-tag\">" + T("personaC") + "</div>\n        <button class=\"cta-main-btn cta-cyan\" onclick=\"TacticalReviewUi.downloadTenderSpecClauseDoc()\"\n                data-ref=\"https://vendor.example/tender-spec/?utm_source=sandbox3d&amp;utm_medium=badge&amp;utm_campaign=owner_tender_spec\">\n          " + T("ctaC") + "\n        </button>\n        <div class=\"cta-micro\">" + T("microC") + "</div>\n      </div>";
            string engineScript = TacticalWebGlEngineJs.BuildCoreEngineScript(!meta.IsLicensed);
            // The ortho control is chosen by looking for the key followed directly by a colon.
            // This relies on the compact serialization used in BuildPayloadJson.
            string controlsDom = BuildEngine3dControlsDom(meta, jsonPayload.Contains("\"orthoDrape\":", StringComparison.Ordinal));
            string reviewUiScript = TacticalWebGlReviewUiJs.BuildReviewUiScript();
            string titlePrefix = meta.IsLicensed ? "" : T("titleTrial");
            // Unlicensed pages push the top bar and dock down 34 px, from 10 to 44 and from 66 to
            // 100, to clear the fixed 32 px trial banner.
            string topbarTop = meta.IsLicensed ? "10px" : "44px";
            string dockTop = meta.IsLicensed ? "66px" : "100px";

            // The raw string uses $$ so single CSS braces stay literal and only {{ }} is
            // interpolated. The watermark's escaped double quotes become apostrophes before it
            // goes inside the SVG held in the url("...") string.
            string trialOverlay = meta.IsLicensed ? "" : $$"""
<style>
  .trial-lock-banner {
    position: fixed; top: 0; left: 0; right: 0; height: 32px; z-index: 90;
    display: flex; align-items: center; justify-content: center;
    background: linear-gradient(90deg, #8e0000, #d84315, #8e0000);
    border-bottom: 1px solid rgba(255, 213, 79, 0.72);
    color: #fff8e1; font-size: 12.5px; font-weight: 700; letter-spacing: 0.5px;
    user-select: none; pointer-events: none;
  }
  .trial-diagonal-wm {
    position: fixed; inset: 0; z-index: 42; pointer-events: none; user-select: none; overflow: hidden;
    background-image: url("data:image/svg+xml;utf8,<svg xmlns='http://www.w3.org/2000/svg' width='460' height='210'><text x='230' y='110' fill='rgba(255,180,90,0.22)' font-family='Microsoft JhengHei' font-size='20' font-weight='bold' text-anchor='middle' transform='rotate(-24 230 105)'>{{watermark.Replace("&quot;", "'")}}</text></svg>");
    background-repeat: repeat;
  }
</style>
<div class="trial-lock-banner">{{T("trialBanner")}}</div>
<div class="trial-diagonal-wm"></div>
""";

            // Trial pages get one button calling saveRenderPng(false, true). Licensed pages get
            // two buttons, calling (false, false) and (true, false).
            string shotButtons = !meta.IsLicensed
                ? $"<button class=\"t-btn\" onclick=\"TacticalReviewUi.saveRenderPng(false, true)\" title=\"{T("shotTrialTip")}\">{T("shotTrial")}</button>"
                : $"<button class=\"t-btn\" onclick=\"TacticalReviewUi.saveRenderPng(false, false)\" title=\"{T("shot4kTip")}\">{T("shot4k")}</button>"
                  + $"<button class=\"t-btn\" onclick=\"TacticalReviewUi.saveRenderPng(true, false)\" title=\"{T("shotTranspTip")}\">{T("shotTransp")}</button>";

            // Licensed seals show the first 16 of the 64 hex digest characters followed by an
            // ellipsis, plus the signer or the not-certified text.
            string sealHtml = !meta.IsLicensed
                ? "<div class=\"seal-trial\">" + T("sealTrial") + "</div>"
                : $"<div class=\"seal-verified\">{T("sealOk")}<code>{sha256Hex.Substring(0, 16)}…</code>{(hasEngineer ? T("sealSigned") + engineer : T("sealNotCertified"))}</div>";

            // The template is one $$ raw string, so CSS and script braces stay literal. The
            // closing script parses the braviro-data element, starts the engine with a progress
            // callback that fills the boot bar, and mounts the review UI once boot resolves. It
            // then restores a saved navigation mode from localStorage inside try/catch, because
            // storage access can throw. At 100% the skeleton fades over 0.28 s and is hidden after
            // 280 ms, matching its CSS transition.
            return $$"""
<!DOCTYPE html>
<html lang="{{T("htmlLang")}}">
<head>
<meta charset="utf-8" />
<meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no" />
<title>{{titlePrefix}}{{projectName}} — {{T("titleSuffix")}}</title>
<style>
  :root {
    --bg0: rgb(9, 14, 20);
    --bg1: rgb(13, 25, 34);
    --panel: rgba(10, 20, 30, 0.88);
    --line: rgba(56, 189, 248, 0.32);
    --accent: #29b6f6;
    --cyan: #00e5ff;
    --amber: #ffb300;
    --emerald: #00e676;
    --amethyst: #b388ff;
    --ink: #e6f2ff;
    --muted: #90a8be;
  }
  * { box-sizing: border-box; }
  html, body {
    margin: 0; padding: 0; width: 100%; height: 100%; overflow: hidden;
    background: linear-gradient(180deg, var(--bg0) 0%, var(--bg1) 100%);
    color: var(--ink);
    font-family: "Microsoft JhengHei UI", "PingFang TC", "Noto Sans TC", sans-serif;
    touch-action: none;
  }
  #viewport3d, #hudOverlay2d {
    position: fixed; inset: 0; width: 100vw; height: 100vh; display: block;
  }
  #hudOverlay2d { pointer-events: none; z-index: 15; }

  /* 痛點 06：點開 0.1 秒內立即呈現之載入骨架與載入進度百分比光條 */
  #bootSkeleton {
    position: fixed; inset: 0; z-index: 80;
    display: flex; flex-direction: column; align-items: center; justify-content: center;
    background: radial-gradient(circle at 50% 42%, rgba(16,38,56,0.96), rgb(9,14,20) 78%);
    transition: opacity 0.28s ease;
  }
  .sk-frame {
    width: min(460px, 86vw); padding: 24px 28px; border-radius: 12px;
    background: rgba(8, 18, 28, 0.92); border: 1px solid rgba(0, 229, 255, 0.42);
    box-shadow: 0 16px 48px rgba(0, 0, 0, 0.65), 0 0 28px rgba(0, 229, 255, 0.12);
  }
  .sk-bar-track {
    width: 100%; height: 8px; border-radius: 99px; background: rgba(255,255,255,0.08);
    overflow: hidden; margin-top: 14px;
  }
  #bootBarFill {
    width: 8%; height: 100%; border-radius: 99px;
    background: linear-gradient(90deg, #00b0ff, #00e5ff, #69f0ae);
    box-shadow: 0 0 12px #00e5ff; transition: width 0.12s linear;
  }

  .topbar {
    position: fixed; top: {{topbarTop}}; left: 12px; right: 12px; z-index: 30;
    display: flex; flex-wrap: wrap; align-items: center; justify-content: space-between; gap: 8px;
    padding: 8px 14px; border-radius: 10px;
    background: var(--panel); border: 1px solid var(--line); backdrop-filter: blur(10px);
  }
  .proj-title { font-size: 15px; font-weight: 700; color: #f0f8ff; }
  .proj-sub { font-size: 11.5px; color: var(--muted); }
  .t-btn {
    background: rgba(18, 36, 52, 0.92); color: var(--ink);
    border: 1px solid rgba(56, 189, 248, 0.38); border-radius: 6px;
    padding: 5px 10px; font-size: 12px; font-weight: 600; cursor: pointer;
    transition: all 0.15s;
  }
  .t-btn:hover, .t-btn.active { background: rgba(0, 176, 255, 0.26); border-color: var(--cyan); color: #fff; }
  .t-btn-reviewer { border-color: rgba(255, 193, 7, 0.75); color: #ffe082; }
  .t-sel {
    background: rgba(12, 26, 38, 0.95); color: var(--ink);
    border: 1px solid rgba(56, 189, 248, 0.42); border-radius: 6px;
    padding: 4px 8px; font-size: 12px;
  }

  .left-dock {
    position: fixed; top: {{dockTop}}; left: 12px; width: 292px;
    max-height: calc(100vh - 150px); overflow-y: auto; z-index: 28;
    padding: 10px 12px; border-radius: 10px;
    background: var(--panel); border: 1px solid var(--line); backdrop-filter: blur(10px);
  }
  .sec-hd { font-size: 12px; font-weight: 700; color: #7dd3fc; margin: 8px 0 5px; letter-spacing: 0.4px; }
  .tree-folder { margin-bottom: 6px; border: 1px solid rgba(255,255,255,0.07); border-radius: 6px; overflow: hidden; }
  .tree-folder-hd {
    display: flex; justify-content: space-between; align-items: center;
    padding: 5px 8px; background: rgba(20, 42, 62, 0.72); font-size: 12px; font-weight: 600;
  }
  .tree-children { padding: 4px 6px; }
  .tree-item { padding: 4px 6px; border-radius: 4px; cursor: pointer; font-size: 11.5px; margin-bottom: 2px; }
  .tree-item:hover, .tree-item.selected { background: rgba(0, 229, 255, 0.16); border-left: 2px solid var(--cyan); }
  .ti-main { display: flex; justify-content: space-between; align-items: center; }
  .mini-ic { background: transparent; border: none; color: #90caf9; cursor: pointer; font-size: 12px; padding: 0 3px; }
  .pin-row {
    padding: 6px 8px; border-radius: 6px; background: rgba(255,82,82,0.12);
    border: 1px solid rgba(255,82,82,0.38); margin-bottom: 5px; font-size: 12px; cursor: pointer;
  }

  #bookmarkBar {
    /* 右側讓出高程尺寬度（--hud-ruler-w 由 HUD 依刻度字寬設定） */
    position: fixed; top: {{dockTop}}; right: var(--hud-ruler-w, 62px); z-index: 28;
    display: flex; flex-wrap: wrap; gap: 5px; justify-content: flex-end; max-width: 520px;
  }
  #summaryCapsule {
    position: fixed; right: var(--hud-ruler-w, 62px); bottom: 58px; width: 310px; z-index: 29;
    max-height: calc(100vh - 150px); overflow-y: auto;
    display: none; padding: 11px 13px; border-radius: 9px;
    background: rgba(9, 20, 32, 0.94); border: 1.4px solid var(--cyan);
    box-shadow: 0 8px 26px rgba(0,0,0,0.55); font-size: 12.5px; line-height: 1.55;
  }
  .sc-title { font-weight: 700; color: #80d8ff; font-size: 13.5px; margin-bottom: 3px; }
  .sc-meta { color: var(--muted); font-size: 11.5px; margin-bottom: 5px; }
  .sc-mem { margin-top: 7px; padding-top: 6px; border-top: 1px solid rgba(128,216,255,0.25); color: #b3e5fc; }
  .sc-dc { height: 8px; margin: 5px 0 3px; border-radius: 4px; background: rgba(255,255,255,0.12); overflow: hidden; }
  .sc-dc i { display: block; height: 100%; border-radius: 4px; }
  .sc-nodata { margin-top: 6px; color: #b0bec5; font-weight: 600; }
  .sc-intr { margin-top: 6px; padding: 6px 8px; border-radius: 5px; background: rgba(179,136,255,0.16); border-left: 3px solid var(--amethyst); color: #ebd6ff; font-weight: 600; }

  /* 痛點 02：左下角操控習慣切換膠囊 */
  .nav-capsule {
    position: fixed; left: 12px; bottom: 12px; z-index: 30;
    display: flex; gap: 4px; padding: 5px 7px; border-radius: 99px;
    background: rgba(9, 19, 29, 0.92); border: 1px solid var(--line);
  }
  .nav-pill-btn {
    background: transparent; color: var(--muted); border: none; border-radius: 99px;
    padding: 4px 9px; font-size: 11.5px; cursor: pointer; font-weight: 600;
  }
  .nav-pill-btn.active { background: rgba(0, 229, 255, 0.22); color: #fff; }
  #touchDpadOverlay {
    position: fixed; left: 26px; bottom: 60px; z-index: 31; display: none;
    grid-template-columns: repeat(3, 38px); gap: 4px;
  }

  /* 痛點 19：審查委員 16～20px 大字體極簡審閱模式與底部四顆超大遙控鍵 */
  body.reviewer-large-mode .proj-title { font-size: 20px; }
  body.reviewer-large-mode .t-btn, body.reviewer-large-mode .t-sel { font-size: 16.5px; font-weight: 700; padding: 7px 13px; }
  body.reviewer-large-mode .left-dock { display: none; }
  body.reviewer-large-mode #summaryCapsule { font-size: 17px; width: 390px; }
  #reviewerRemoteDock {
    position: fixed; left: 50%; bottom: 56px; transform: translateX(-50%); z-index: 35;
    display: none; flex-wrap: wrap; justify-content: center; gap: 10px;
    padding: 10px 14px; border-radius: 14px;
    background: rgba(8, 18, 28, 0.96); border: 2px solid #ffca28;
    box-shadow: 0 12px 36px rgba(0,0,0,0.7); width: max-content; max-width: 94vw;
  }
  .remote-big-btn {
    background: linear-gradient(180deg, #16324a, #0e2235); color: #fffde7;
    border: 1.5px solid #4fc3f7; border-radius: 10px;
    padding: 10px 16px; font-size: 18px; font-weight: 800; cursor: pointer;
  }
  .remote-big-btn:hover { background: #1e4668; border-color: #ffca28; }

  /* 右下角檢核摘要徽章 ＆ 三大受眾分流行動呼籲卡彈窗 */
  .brand-badge {
    position: fixed; right: 14px; bottom: 12px; z-index: 36;
    padding: 8px 15px; border-radius: 99px; cursor: pointer;
    background: linear-gradient(90deg, rgba(10,32,48,0.96), rgba(16,52,76,0.96));
    border: 1.5px solid #00e5ff; color: #f0fbff;
    font-size: 12.5px; font-weight: 700;
    box-shadow: 0 6px 22px rgba(0, 229, 255, 0.25);
    transition: transform 0.15s, box-shadow 0.15s;
  }
  .brand-badge:hover { transform: translateY(-2px); box-shadow: 0 8px 28px rgba(0, 229, 255, 0.42); }

  .modal-mask {
    position: fixed; inset: 0; z-index: 95; display: none;
    align-items: center; justify-content: center; padding: 16px;
    background: rgba(4, 10, 16, 0.80); backdrop-filter: blur(6px);
  }
  .modal-card {
    width: min(820px, 95vw); max-height: 90vh; overflow-y: auto;
    padding: 22px 24px; border-radius: 14px;
    background: linear-gradient(180deg, #0d1c2b, #09131d);
    border: 1px solid rgba(0, 229, 255, 0.48); box-shadow: 0 20px 60px rgba(0,0,0,0.75);
  }
  .cta-persona-grid { display: grid; grid-template-columns: 1fr; gap: 12px; margin: 14px 0; }
  .persona-card {
    padding: 14px 16px; border-radius: 10px;
    background: rgba(16, 34, 50, 0.85); border: 1px solid rgba(125, 211, 252, 0.28);
  }
  .persona-tag { font-size: 11.5px; font-weight: 700; color: #7dd3fc; margin-bottom: 6px; }
  .cta-main-btn {
    display: inline-block; width: 100%; text-align: center; text-decoration: none;
    padding: 11px 14px; border-radius: 8px; font-size: 14px; font-weight: 800; cursor: pointer; border: none;
  }
  .cta-amber { background: linear-gradient(90deg, #f59e0b, #ea580c); color: #fff; }
  .cta-emerald { background: linear-gradient(90deg, #10b981, #059669); color: #fff; }
  .cta-cyan { background: rgba(0, 176, 255, 0.22); border: 1.5px solid #00e5ff; color: #e0f7fa; }
  .cta-micro { font-size: 12px; color: #b0c8dc; margin-top: 6px; line-height: 1.45; }
  .seal-verified { padding: 8px 12px; border-radius: 6px; background: rgba(16,185,129,0.14); border-left: 3px solid #10b981; font-size: 12px; color: #a7f3d0; margin-bottom: 12px; }
  .seal-trial { padding: 8px 12px; border-radius: 6px; background: rgba(245,158,11,0.15); border-left: 3px solid #f59e0b; font-size: 12px; color: #fde68a; margin-bottom: 12px; }

  #tacticalToast {
    position: fixed; top: 72px; left: 50%; transform: translateX(-50%); z-index: 85;
    display: none; padding: 8px 16px; border-radius: 99px;
    background: rgba(8, 24, 38, 0.95); border: 1px solid var(--cyan);
    color: #e0f7fa; font-size: 13px; font-weight: 600;
  }
</style>
</head>
<body>
{{trialOverlay}}

<div id="bootSkeleton">
  <div class="sk-frame">
    <div style="font-size:16px;font-weight:800;color:#80d8ff;">{{T("bootTitle")}}</div>
    <div id="bootPctLabel" style="font-size:12.5px;color:#90a8be;margin-top:6px;">{{T("bootInit")}}</div>
    <div class="sk-bar-track"><div id="bootBarFill"></div></div>
  </div>
</div>

<canvas id="viewport3d"></canvas>
<canvas id="hudOverlay2d"></canvas>

<div class="topbar">
  <div>
    <div class="proj-title">{{projectName}}</div>
    <div class="proj-sub">{{(string.IsNullOrEmpty(location) ? "" : "📍 " + location + " ‧ ")}}{{certLine}} ‧ {{T("exportedAt")}}{{WebUtility.HtmlEncode(meta.ExportDate)}}</div>
  </div>
  <div style="display:flex;flex-wrap:wrap;align-items:center;gap:6px;">
    <select id="overlayModeSelect" class="t-sel" onchange="TacticalSandboxEngine.state.overlayMode=parseInt(this.value,10)"></select>
    <button id="btnReviewerMode" class="t-btn t-btn-reviewer" onclick="TacticalReviewUi.toggleReviewerLargeMode()">{{buttonLabels[0]}}</button>
    <button class="t-btn" onclick="TacticalSandboxEngine.resetTacticalView(400)">{{buttonLabels[1]}}</button>
    <button class="t-btn" onclick="TacticalSandboxEngine.focusSelectedMesh(400)">{{buttonLabels[2]}}</button>
    {{shotButtons}}
  </div>
</div>

<div id="bookmarkBar"></div>

<div class="left-dock">
  <div class="sec-hd">{{T("treeHd")}}</div>
  <div id="treeContainer"></div>

  {{controlsDom}}

  <div class="sec-hd">{{T("clipHd")}}</div>
  <div style="display:flex;gap:4px;flex-wrap:wrap;margin-bottom:5px;">
    <button class="t-btn" onclick="const s=TacticalSandboxEngine.state;s.clipEnabled=!s.clipEnabled;s.clipMode='axis'">{{T("clipToggle")}}</button>
    <select class="t-sel" onchange="TacticalSandboxEngine.state.clipAxis=this.value">
      <option value="x">{{T("clipX")}}</option><option value="y">{{T("clipY")}}</option><option value="z">{{T("clipZ")}}</option>
    </select>
    <button class="t-btn" onclick="TacticalReviewUi.setTool('clip_pick_line')">{{T("clipPick")}}</button>
  </div>
  <input type="range" min="0.05" max="0.95" step="0.01" value="0.50" style="width:100%"
    oninput="const s=TacticalSandboxEngine.state;s.clipEnabled=true;s.clipMode='axis';s.clipFrac=parseFloat(this.value)" />

  <div class="sec-hd">{{T("measureHd")}}</div>
  <div style="display:flex;gap:4px;flex-wrap:wrap;margin-bottom:6px;">
    <button class="t-btn" onclick="TacticalReviewUi.setTool('measure_tri')">{{T("measureTri")}}</button>
    <button class="t-btn" onclick="TacticalReviewUi.setTool('pin_flag')">{{T("pinBtn")}}</button>
    <button class="t-btn" onclick="TacticalReviewUi.exportReviewPinsJson()">{{T("pinExport")}}</button>
  </div>
  <div id="pinListContainer"></div>
</div>

<div id="summaryCapsule"></div>

<div id="reviewerRemoteDock">
  <button class="remote-big-btn" onclick="const b=TacticalReviewUi.ui.bookmarks;if(b.length){window._bmIdx=((window._bmIdx||0)+1)%b.length;TacticalSandboxEngine.animateCameraTo(b[window._bmIdx],420);}">{{buttonLabels[3]}}</button>
  <button class="remote-big-btn" onclick="const s=TacticalSandboxEngine.state;s.clipEnabled=!s.clipEnabled;s.clipMode='axis';TacticalReviewUi.notifyToast(s.clipEnabled?{{JsStr(tx["clipOn"])}}:{{JsStr(tx["clipOff"])}});">{{buttonLabels[4]}}</button>
  <button class="remote-big-btn" onclick="TacticalReviewUi.setTool('measure_tri')">{{buttonLabels[5]}}</button>
  <button class="remote-big-btn" onclick="TacticalReviewUi.setTool('pin_flag')">{{buttonLabels[6]}}</button>
</div>

<div class="nav-capsule" id="navModeCapsule">
  <button class="nav-pill-btn active" data-nav="sandbox" onclick="TacticalReviewUi.setNavMode('sandbox')">{{T("navSandbox")}}</button>
  <button class="nav-pill-btn" data-nav="cad" onclick="TacticalReviewUi.setNavMode('cad')">{{T("navCad")}}</button>
  <button class="nav-pill-btn" data-nav="bim" onclick="TacticalReviewUi.setNavMode('bim')">{{T("navBim")}}</button>
  <button class="nav-pill-btn" data-nav="touch_pad" onclick="TacticalReviewUi.setNavMode('touch_pad')">{{T("navTouch")}}</button>
</div>

<div id="touchDpadOverlay">
  <span></span><button class="t-btn" onclick="TacticalSandboxEngine.state.elDeg=Math.min(88,TacticalSandboxEngine.state.elDeg+6)">▲</button><span></span>
  <button class="t-btn" onclick="TacticalSandboxEngine.state.azDeg-=10">◀</button>
  <button class="t-btn" onclick="TacticalSandboxEngine.resetTacticalView(350)">⌖</button>
  <button class="t-btn" onclick="TacticalSandboxEngine.state.azDeg+=10">▶</button>
  <span></span><button class="t-btn" onclick="TacticalSandboxEngine.state.elDeg=Math.max(5,TacticalSandboxEngine.state.elDeg-6)">▼</button><span></span>
</div>

<div id="tacticalToast"></div>

<!-- 檢核摘要徽章（無檢核資料者不顯示） -->
{{badgeHtml}}

<!-- 審查委員紅旗批註輸入窗 -->
<div class="modal-mask" id="pinModal" onclick="if(event.target===this)this.style.display='none'">
  <div class="modal-card" style="max-width:480px;">
    <div style="font-size:16px;font-weight:800;color:#ff8a80;margin-bottom:6px;">{{T("pinModalTitle")}}</div>
    <div id="pinTargetLabel" style="font-size:12px;color:var(--muted);margin-bottom:10px;"></div>
    <div style="display:grid;grid-template-columns:1fr 1fr;gap:8px;margin-bottom:8px;">
      <input id="pinReviewerName" class="t-sel" placeholder="{{T("pinNamePh")}}" value="{{T("pinReviewer")}}" />
      <select id="pinReviewerGroup" class="t-sel">
        <option value="{{T("grpV_hydro")}}">{{T("grpL_hydro")}}</option><option value="{{T("")}}" selected>{{T("")}}</option>
        <option value="{{T("")}}">{{T("")}}</option><option value="{{T("grpV_struct")}}">{{T("grpL_struct")}}</option><option value="{{T("")}}">{{T("")}}</option>
      </select>
    </div>
    <select id="pinMetricSelect" class="t-sel" style="width:100%;margin-bottom:8px;">
      <option value="{{T("metric1")}}">{{T("metricPrefix")}}{{T("metric1")}}</option>
      <option value="{{T("metric2")}}">{{T("metricPrefix")}}{{T("metric2")}}</option>
      <option value="{{T("metric3")}}">{{T("metricPrefix")}}{{T("metric3")}}</option>
      <option value="{{T("metric4")}}">{{T("metricPrefix")}}{{T("metric4")}}</option>
    </select>
    <textarea id="pinCommentInput" class="t-sel" rows="3" style="width:100%;margin-bottom:10px;" placeholder="{{T("commentPh")}}"></textarea>
    <div style="display:flex;justify-content:flex-end;gap:8px;">
      <button class="t-btn" onclick="document.getElementById('pinModal').style.display='none'">{{T("cancel")}}</button>
      <button class="t-btn active" onclick="TacticalReviewUi.confirmAddPin()">{{T("pinConfirm")}}</button>
    </div>
  </div>
</div>

<!-- 檢核摘要查驗與三大受眾分流行動呼籲卡彈窗 -->
<div class="modal-mask" id="verifyModal" onclick="if(event.target===this)this.style.display='none'">
  <div class="modal-card">
    <div style="font-size:18px;font-weight:800;color:#80d8ff;margin-bottom:6px;">
      {{verifyTitle}}
    </div>
    <div style="font-size:12.5px;color:var(--muted);margin-bottom:10px;">
      {{T("verifyDesc")}}
    </div>
    {{sealHtml}}

    <div class="cta-persona-grid">
      <!-- 卡片甲：針對同業技師、建築師與營造廠主任 -->
      <div class="persona-card">
        <div class="persona-tag">{{T("personaA")}}</div>
        <a class="cta-main-btn cta-amber" target="_blank" rel="noopener"
           href="https://vendor.example/tools/?utm_source=sandbox3d&amp;utm_medium=badge&amp;utm_campaign=engineer_trial">
          {{ctaA}}
        </a>
        <div class="cta-micro">{{T("microA")}}</div>
      </div>

      <!-- 卡片乙：針對政府機關審查委員與大學教授 -->
      <div class="persona-card">
        <div class="persona-tag">{{T("personaB")}}</div>
        <a class="cta-main-btn cta-emerald" target="_blank" rel="noopener"
           href="https://vendor.example/academic-reviewer/?utm_source=sandbox3d&amp;utm_medium=badge&amp;utm_campaign=reviewer_license">
          {{T("ctaB")}}
        </a>
        <div class="cta-micro">{{T("microB")}}</div>
      </div>

      <!-- 卡片丙：針對開發商業主與工程主辦機關（只限臺灣市場專案） -->
      {{tenderCard}}
    </div>

    <div style="display:flex;justify-content:flex-end;margin-top:10px;">
      <button class="t-btn active" onclick="document.getElementById('verifyModal').style.display='none'">{{T("closeBtn")}}</button>
    </div>
  </div>
</div>

<script id="braviro-data" type="application/json">{{payload}}</script>
<script>
{{engineScript}}
{{reviewUiScript}}
(function() {
  const raw = JSON.parse(document.getElementById('braviro-data').textContent);
  const cv = document.getElementById('viewport3d');
  const ov = document.getElementById('hudOverlay2d');
  const fill = document.getElementById('bootBarFill');
  const lbl = document.getElementById('bootPctLabel');
  const sk = document.getElementById('bootSkeleton');

  window.TacticalSandboxEngine.boot(cv, ov, raw, function(pct, msg) {
    if (fill) fill.style.width = pct + '%';
    if (lbl) lbl.textContent = msg + ' ' + pct + '%';
    if (pct >= 100 && sk) {
      setTimeout(function() { sk.style.opacity = '0'; setTimeout(function() { sk.style.display = 'none'; }, 280); }, 60);
    }
  }).then(function() {
    window.TacticalReviewUi.mountUi(raw);
    try {
      const savedNav = localStorage.getItem('hy_tactical_nav_mode');
      if (savedNav) window.TacticalReviewUi.setNavMode(savedNav);
    } catch (_) {}
  });
})();
</script>
</body>
</html>
""";
        }

        /// <summary>
        /// Init-only settings for one export. Defaults give a placeholder project name, empty
        /// location and engineer, no regulation badges and 24-bit quantization.
        /// </summary>
        public sealed class ExportMetadata
        {
            /// <summary>
            /// Switches off the trial banner, watermark and title prefix, changes the screenshot
            /// buttons, shows the hash seal and is passed inverted to the engine script builder.
            /// </summary>
            public bool IsLicensed { get; init; }
            /// <summary>
            /// When above zero, enables the summary badge and the count-based verify title.
            /// </summary>
            public int TotalChecks { get; init; }
            public int PassedChecks { get; init; }
            public int FailedChecks { get; init; }
            public int UndeterminedChecks { get; init; }
            /// <summary>
            /// Used in the first call-to-action text only when it has a positive value.
            /// </summary>
            public int? ToolCount { get; init; }
            public bool DefaultReviewerLargeFontMode { get; init; }
            /// <summary>
            /// Passed as-is to the scene codec together with the envelope's scene.
            /// </summary>
            public IReadOnlyList<TacticalBinarySceneCodec.TacticalMeshEntry> ExternalBimMeshes { get; init; }
            /// <summary>
            /// Written as "intrinsicDiffs" only when it is non-null and non-empty.
            /// </summary>
            public IReadOnlyDictionary<string, string> IntrinsicAmethystDiffs { get; init; }
            public IReadOnlyList<TacticalReviewPinAndReplyService.TacticalReviewPin> InitialReviewPins { get; init; }
            /// <summary>
            /// Null means zh-TW throughout. "en" and "ja" also change the tender heading, and
            /// English changes the note separator.
            /// </summary>
            public string HudLanguage { get; init; }
            /// <summary>
            /// When set, it is encoded as a data URI drape; DescribeOrthoEmbedding reports when
            /// embedding is not permitted.
            /// </summary>
            internal TacticalOrthoDrapeService.OrthoDrapeTexture OrthoDrape { get; init; }
            /// <summary>
            /// When non-null, it replaces the colorbars parsed from the scene.
            /// </summary>
            internal IReadOnlyDictionary<int, SceneView.ColorbarSpec> Colorbars { get; init; }
            /// <summary>
            /// When non-null, it replaces the scene's member cards. Keys are matched against mesh
            /// names.
            /// </summary>
            internal IReadOnlyDictionary<string, SceneView.MemberCardData> MemberSlots { get; init; }
            /// <summary>
            /// Read only for languages other than zh-TW whose scene supplied no node labels.
            /// </summary>
            public string ProjectToml { get; init; }
            /// <summary>
            /// HTML-encoded for the title and top bar. It is written unencoded into the JSON
            /// payload.
            /// </summary>
            public string ProjectName { get; init; } = "未命名工程專案";
            public string Location { get; init; } = "";
            public string Engineer { get; init; } = "";
            /// <summary>
            /// Evaluated when each instance is created, in local time, with the invariant format
            /// such as "yyyy-MM-dd HH:mm".
            /// </summary>
            public string ExportDate { get; init; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            /// <summary>
            /// Must stay non-null, because BuildPayloadJson enumerates it with Select.
            /// </summary>
            public IReadOnlyList<string> RegulationBadges { get; init; } = Array.Empty<string>();
            /// <summary>
            /// Passed to the scene codec when the binary package is built.
            /// </summary>
            public TacticalBinarySceneCodec.QuantizationBits QuantizationBits { get; init; } = TacticalBinarySceneCodec.QuantizationBits.Bits24;
        }
    }
}
