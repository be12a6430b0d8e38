/*
 * Stores BIM models in a JSON capsule cache next to the project file and reads them back. The
 * window methods also show archived results, reprint archives and query custom libraries through
 * native JSON calls. On save, each model's meshes are rebased to a site origin and encoded as a
 * Base64 binary scene with a SHA-256 of that text. Textures and vertex animations are added under
 * byte caps and get a second hash. On load, both hashes are checked, the scene is decoded, and the
 * extras are reattached by mesh id. Native calls take an "op" object and report through "ok",
 * "error" and other fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static HydroStudio.TacticalBimAlignAndClashManager;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>当前结果取自归档时对应的归档节点 id;由 <see cref="TryShowArchivedView"/> 写入。</summary>
    internal string? ArchivedViewNode { get; private set; }

    /// <summary>把 float 数组按原始字节编码为 Base64。</summary>
    /// <returns>Base64 文本。</returns>
    private static string F32ToB64(float[] v)
    {
        // Each float takes four bytes, and BlockCopy copies raw memory in the machine's byte
        // order: 3 floats give 12 bytes, which is 16 Base64 characters.
        var b = new byte[v.Length * 4];
        Buffer.BlockCopy(v, 0, b, 0, b.Length);
        return Convert.ToBase64String(b);
    }

    /// <summary>把 <see cref="F32ToB64"/> 写出的 Base64 文本还原为 float 数组。</summary>
    /// <param name="s">Base64 文本。</param>
    /// <returns>解码得到的 <c>float[]</c>;不足 4 字节的尾部被丢弃。</returns>
    private static float[] B64ToF32(string s)
    {
        var b = Convert.FromBase64String(s);
        // Integer division drops any trailing partial float: 10 decoded bytes give 2 floats, and
        // only 8 bytes are copied.
        var v = new float[b.Length / 4];
        Buffer.BlockCopy(b, 0, v, 0, v.Length * 4);
        return v;
    }

    /// <summary>贴图与动画附加段的 SHA-256 校验值(小写十六进制)。</summary>
    private static string ExtrasSha(BimCapsuleCacheRecord r)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new BimCapsuleExtras { Images = r.Images, Textures = r.Textures, Animations = r.Animations }, CapsuleJson))))
           .ToLowerInvariant();


    /// <summary>
    /// Path.ChangeExtension replaces only the last extension, so "site.toml" becomes
    /// "site.hybim.capsule.json" in the same folder.
    /// </summary>
    public static string GetProjectBimCapsuleCachePath(string projectTomlPath)
        => Path.ChangeExtension(projectTomlPath, ".hybim.capsule.json");
    /// <summary>
    /// Writes one record per model and returns the cache path. The texture and animation caps are
    /// running totals across all models in the call, not per model. Skip messages go to notes only
    /// when it is non-null.
    /// </summary>
    public static string SaveProjectBimCapsuleCache(
        string projectTomlPath,
        IEnumerable<ImportedBimResult> bimModels,
        double siteOriginE = 0,
        double siteOriginN = 0,
        double siteOriginZ = 0,
        List<string>? notes = null,
        long maxTextureBytes = 16L * 1024 * 1024,
        long maxAnimBytes = 24L * 1024 * 1024)
    {
        var path = GetProjectBimCapsuleCachePath(projectTomlPath);
        var models = new List<BimCapsuleCacheRecord>();
        // These counters sit outside the model loop, so a model late in the sequence can lose
        // extras because earlier models used up the cap.
        long texBytes = 0, animBytes = 0;
        int texSkipped = 0, animSkipped = 0;
        foreach (var bim in bimModels)
        {
            // The package origin is the site origin, and coordinates are quantized at 24 bits
            // relative to it.
            var pkg = new TacticalBinarySceneCodec.TacticalScenePackage
            {
                OriginE = siteOriginE, OriginN = siteOriginN, OriginZ = siteOriginZ,
                Bits = TacticalBinarySceneCodec.QuantizationBits.Bits24
            };
            // Meshes are rebased to the site origin before encoding, and the loader puts that
            // origin back on every decoded mesh.
            pkg.Meshes.AddRange(bim.TacticalMeshes.Select(m => m.RebasedTo((siteOriginE, siteOriginN, siteOriginZ))));
            var base64 = TacticalBinarySceneCodec.EncodeToBase64(pkg);
            // The hash covers the ASCII Base64 text rather than the decoded bytes, and the loader
            // recomputes it the same way.
            var record = new BimCapsuleCacheRecord
            {
                ModelName = bim.ModelName,
                Lock = bim.Lock,
                BinarySceneBase64 = base64,
                Sha256Hex = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(base64))).ToLowerInvariant()
            };

            // 贴图表 + 每个网格的贴图引用 + 顶点动画;同一 BimTexture 实例只存一次。
            var images = new List<BimCapsuleImage>();
            var textures = new List<BimCapsuleTexture>();
            var anims = new List<BimCapsuleAnimation>();
            // Reference equality means two meshes sharing one BimTexture instance store one image,
            // while separate instances with equal pixels are stored twice.
            var imageIndex = new Dictionary<TacticalBinarySceneCodec.BimTexture, int>(ReferenceEqualityComparer.Instance);
            foreach (var me in pkg.Meshes)
            {
                // UVs must have two floats per vertex where positions have three: 100 vertices
                // give 300 position floats and 200 UV floats, and 200×3 == 300×2.
                if (me.Texture is { } tex && me.TexCoords is { } uv && uv.Length * 3 == me.RelativeVertices.Length * 2)
                {
                    if (!imageIndex.TryGetValue(tex, out var idx))
                    {
                        var png = tex.Png();
                        // -1 marks an image that would push the total past the cap. For example,
                        // with a 16 MiB cap and 15 MiB already used, a 2 MiB PNG gets -1, but a
                        // later 0.5 MiB image still fits.
                        idx = texBytes + png.Length > maxTextureBytes ? -1 : images.Count;
                        if (idx >= 0)
                        {
                            texBytes += png.Length;
                            images.Add(new BimCapsuleImage { Png = Convert.ToBase64String(png),
                                WrapS = tex.WrapS, WrapT = tex.WrapT });
                        }
                        // Caching -1 as well means later meshes using the same texture are skipped
                        // without encoding the PNG again.
                        imageIndex[tex] = idx;
                    }
                    // Skips are counted per mesh reference, so one oversized image shared by three
                    // meshes adds 3.
                    if (idx >= 0) textures.Add(new BimCapsuleTexture { MeshId = me.Id, Image = idx, Uv = F32ToB64(uv), Preview = me.IsPlacementPreview });
                    else texSkipped++;
                }
                // The animation needs at least two frames and one time per frame, and each frame
                // must have as many floats as RelativeVertices.
                if (me.VertexAnimation is { } am && am.Frames is { Length: >= 2 } fr && am.TimesS.Length == am.Frames.Length
                    && fr.All(f => f.Length == me.RelativeVertices.Length))
                {
                    // The size is frames × floats × 4 bytes, computed in long: 10 frames of 300
                    // floats come to 12,000 bytes.
                    long add = (long)am.Frames.Length * me.RelativeVertices.Length * 4;
                    // The continue skips only this mesh's animation, because its texture entry was
                    // already handled above.
                    if (animBytes + add > maxAnimBytes) { animSkipped++; continue; }
                    animBytes += add;
                    // Frames are flattened into one array, and the loader splits it back into
                    // chunks of the vertex float count.
                    anims.Add(new BimCapsuleAnimation { MeshId = me.Id, ModelName = am.ModelName, ClipName = am.ClipName,
                        TimesS = am.TimesS, Frames = F32ToB64(fr.SelectMany(f => f).ToArray()) });
                }
            }
            // Extras are attached only when an image or an animation exists. Textures can be
            // non-empty only when images are. Records without extras keep no extras hash, so the
            // loader skips that check.
            if (images.Count > 0 || anims.Count > 0)
            {
                record.Images = images;
                record.Textures = textures;
                record.Animations = anims;
                record.ExtrasSha256Hex = ExtrasSha(record);
            }
            models.Add(record);
        }

        // The cap is reported in MiB, once per call, with the count of skipped references.
        if (texSkipped > 0) notes?.Add(TacticalSceneText.BimCapsuleTexturesOverCap(texSkipped, maxTextureBytes / (1024.0 * 1024)));
        if (animSkipped > 0) notes?.Add(TacticalSceneText.BimCapsuleAnimOverCap(animSkipped, maxAnimBytes / (1024.0 * 1024)));

        // savedUtc uses the round-trip "O" format.
        var cache = new Dictionary<string, object?>
        {
            ["formatVersion"] = "HydroStudio.BimCapsuleCache.v2",
            ["savedUtc"] = DateTime.UtcNow.ToString("O"),
            ["models"] = models
        };
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and then nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8);
        return path;
    }


    /// <summary>
    /// Returns an empty list when the file or its "models" array is absent. Records with no scene
    /// text, or whose hashes do not match, are left out one by one. JSON parse errors from the file
    /// go to the caller.
    /// </summary>
    public static List<(AlignmentMatrixLock Lock, TacticalBinarySceneCodec.TacticalScenePackage ScenePackage)> LoadProjectBimCapsuleCache(
        string projectTomlPath)
    {
        var results = new List<(AlignmentMatrixLock, TacticalBinarySceneCodec.TacticalScenePackage)>();
        var cachePath = GetProjectBimCapsuleCachePath(projectTomlPath);
        if (!File.Exists(cachePath))
        {
            return results;
        }
        using var doc = JsonDocument.Parse(File.ReadAllText(cachePath, Encoding.UTF8));
        if (!doc.RootElement.TryGetProperty("models", out var modelsEl) || modelsEl.ValueKind != JsonValueKind.Array)
        {
            return results;
        }
        foreach (var modelEl in modelsEl.EnumerateArray())
        {
            var record = JsonSerializer.Deserialize<BimCapsuleCacheRecord>(modelEl.GetRawText());
            if (record == null || string.IsNullOrWhiteSpace(record.BinarySceneBase64)) continue;
            var actualHash = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(record.BinarySceneBase64))).ToLowerInvariant();
            // An empty stored hash disables the check, and a mismatch drops only this record.
            if (!string.IsNullOrEmpty(record.Sha256Hex) &&
                !string.Equals(actualHash, record.Sha256Hex, StringComparison.OrdinalIgnoreCase))
                continue;
            // The extras hash is recomputed from the deserialized lists, and a mismatch drops the
            // whole model, geometry included.
            if (!string.IsNullOrEmpty(record.ExtrasSha256Hex) &&
                !string.Equals(ExtrasSha(record), record.ExtrasSha256Hex, StringComparison.OrdinalIgnoreCase))
                continue;

            var scene = TacticalBinarySceneCodec.DecodeFromBase64(record.BinarySceneBase64);
            // This gives every mesh back the origin it was rebased to when saved.
            foreach (var mesh in scene.Meshes) mesh.RelativeOrigin = (scene.OriginE, scene.OriginN, scene.OriginZ);
            // Extras are restored after the origins are set, and they only attach data to meshes
            // already decoded.
            RestoreBimCapsuleExtras(record, scene);
            results.Add((record.Lock, scene));
        }
        return results;
    }

    /// <summary>形状或长度对不上就跳过该条,绝不半解。</summary>
    private static void RestoreBimCapsuleExtras(BimCapsuleCacheRecord rec, TacticalBinarySceneCodec.TacticalScenePackage pkg)
    {
        // With duplicate mesh ids, the first mesh keeps the id.
        var meshById = new Dictionary<string, TacticalBinarySceneCodec.TacticalMeshEntry>(StringComparer.Ordinal);
        foreach (var me in pkg.Meshes) meshById.TryAdd(me.Id, me);

        // A null entry stands in for each image that fails to decode, so texture Image indices
        // still line up with rec.Images positions.
        var bims = new List<TacticalBinarySceneCodec.BimTexture?>();
        foreach (var ie in rec.Images ?? new List<BimCapsuleImage>())
        {
            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(ie.Png));
                // Only the first frame of the PNG is used.
                var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
                var bgra = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
                bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
                bool hasAlpha = false;
                // Alpha counts as present when any pixel's alpha is below 250, and the loop stops
                // at the first one found: 249 sets true, 250 does not.
                for (int a = 3; a < px.Length && !hasAlpha; a += 4) hasAlpha = px[a] < 250;
                // The pixels are rebuilt as a 96 DPI Bgra32 bitmap, and Freeze makes it read-only
                // and usable from other threads.
                var img = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, bgra.PixelWidth * 4);
                img.Freeze();
                bims.Add(new TacticalBinarySceneCodec.BimTexture { Image = img, HasAlpha = hasAlpha, WrapS = ie.WrapS, WrapT = ie.WrapT });
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or FormatException or ArgumentException or InvalidOperationException)
            { bims.Add(null); }
        }
        foreach (var te in rec.Textures ?? new List<BimCapsuleTexture>())
        {
            // Needs a known mesh, an in-range index and a successfully decoded image, or the entry
            // is ignored.
            if (meshById.TryGetValue(te.MeshId, out var me) && te.Image is >= 0 and var ti && ti < bims.Count && bims[ti] is { } bim)
            {
                var uv = B64ToF32(te.Uv);
                // This is the same two-to-three UV rule as the save path; a mismatch leaves the
                // mesh untextured.
                if (uv.Length * 3 == me.RelativeVertices.Length * 2) { me.TexCoords = uv; me.Texture = bim; me.IsPlacementPreview = te.Preview; }
            }
        }
        foreach (var ae in rec.Animations ?? new List<BimCapsuleAnimation>())
        {
            if (!meshById.TryGetValue(ae.MeshId, out var me) || ae.TimesS.Length < 2) continue;
            var flat = B64ToF32(ae.Frames);
            int count = me.RelativeVertices.Length;
            // count is floats per frame: with 3 times and 300 floats, flat must hold exactly 900.
            if (count == 0 || flat.Length != count * ae.TimesS.Length) continue;
            var frames = new float[ae.TimesS.Length][];
            // Each frame is a copy of its slice, not a view into flat.
            for (int i = 0; i < frames.Length; i++) frames[i] = flat.AsSpan(i * count, count).ToArray();
            me.VertexAnimation = new TacticalBinarySceneCodec.BimVertexAnimation { ModelName = ae.ModelName, ClipName = ae.ClipName, TimesS = ae.TimesS, Frames = frames };
        }
    }


    /// <summary>
    /// Returns false when licensed unless force is set, and also when there is no existing project
    /// file. On success, the archived envelope replaces the current results, and the run's
    /// parameter specs are marked computed.
    /// </summary>
    internal bool TryShowArchivedView(string toml, IReadOnlyList<(ParamItem item, string spec)> atRun, long revision, bool force = false)
    {
        if (Licensed && !force) return false;
        if (string.IsNullOrWhiteSpace(_projectPath) || !File.Exists(_projectPath)) return false;
        JsonDocument? view = null;
        try
        {
            var op = new JsonObject { ["op"] = "archived", ["text"] = toml };
            // The archived lookup sends the TOML text, and the code continues only when both "ok"
            // and "found" are true.
            var json = Native.SnapshotJson(_projectPath, op.ToJsonString());
            using var root = JsonDocument.Parse(json);
            if (!root.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
                !root.RootElement.TryGetProperty("found", out var found) || found.ValueKind != JsonValueKind.True)
                return false;
            var capsule = root.RootElement.GetProperty("capsule");
            var node = capsule.GetProperty("node").GetString() ?? "";

            // The envelope is re-parsed into its own document because root is disposed when this
            // scope ends.
            view = JsonDocument.Parse(root.RootElement.GetProperty("envelope").GetRawText());
            var envCopy = view.RootElement;
            var oldEnvelope = _envelope;
            // Dropping prepared export data and setting the revision to -1 makes the next export
            // rebuild from the new envelope.
            _prepared?.Dispose();
            _prepared = null;
            _exportRevision = -1;
            _envelope = view;
            // Clearing view after _envelope takes ownership stops the outer finally from disposing
            // the live envelope.
            view = null;
            try
            {
                ShowResults(envCopy);
                UpdateParamRows(envCopy.GetProperty("results"));
                foreach (var (item, spec) in atRun)
                    item.MarkComputed(spec);
            }
            finally
            {
                // The old envelope is disposed only after the new one is shown, and it is disposed
                // even if ShowResults throws.
                oldEnvelope?.Dispose();
            }

            _resultRevision = revision;
            _resultFast = false;
            _resultTime = DateTime.Now;
            _lastRunFailed = false;
            _exportError = null;
            _retryWriteDir = null;
            ArchivedViewNode = node;
            RefreshModelingStepStatuses();
            // Takes up to the first 8 characters of the node id; a shorter id is used whole.
            var produced8 = node[..Math.Min(8, node.Length)];
            var produced = capsule.GetProperty("produced").GetString();
            var licensee = capsule.GetProperty("licensee").GetString();
            SetStatus(ArchiveCapsuleText.ArchiveLoaded(produced8, produced, licensee), Theme.Success);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or DllNotFoundException
            or EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            view?.Dispose();
        }
    }

    /// <summary>
    /// Reports the outcome as a tuple instead of throwing: any exception becomes (false, its
    /// message).
    /// </summary>
    internal (bool ok, string message) ReprintArchived(string nodeId, string outDir)
    {
        if (string.IsNullOrWhiteSpace(_projectPath))
            return (false, ArchiveCapsuleText.NeedProjectFile);
        try
        {
            var op = new JsonObject { ["op"] = "reprint", ["id"] = nodeId, ["out"] = outDir, ["at"] = NowIso() };
            var json = Native.SnapshotJson(_projectPath, op.ToJsonString());
            using var root = JsonDocument.Parse(json);
            if (!root.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return (false, root.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? ArchiveCapsuleText.UnknownError : ArchiveCapsuleText.UnknownError);
            // The count of written entries goes into the message, and outDir is remembered as the
            // last output folder.
            var n = root.RootElement.GetProperty("written").GetArrayLength();
            _lastOutDir = outDir;
            return (true, ArchiveCapsuleText.Reprinted(n, outDir));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private void ReprintArchivedInteractive(string nodeId)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = ArchiveCapsuleText.ReprintFolderTitle };
        // If the folder dialog is cancelled, nothing is reprinted and the status is unchanged.
        if (UiFileDialogs.Show(dialog, this) != true) return;
        var (ok, message) = ReprintArchived(nodeId, dialog.FolderName);
        SetStatus(ok ? message : ArchiveCapsuleText.ReprintFailed(message), ok ? Theme.Success : Theme.Danger);
    }

    /// <summary>
    /// On success, the caller owns the returned document and must dispose it. On failure, the
    /// result is null and error holds the reason.
    /// </summary>
    internal JsonDocument? CustomLibOp(JsonObject op, out string error)
    {
        error = "";
        JsonDocument doc;
        try
        {
            // A null project path is sent as an empty string, together with the current working
            // text.
            doc = JsonDocument.Parse(Native.CustomLibJson(_projectPath ?? "", WorkingText(), op.ToJsonString()));
        }
        catch (Exception ex)
        {
            error = OsErrorText.Describe(ex);
            return null;
        }

        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            error = root.TryGetProperty("error", out var e) ? e.GetString() ?? CustomLibText.UnknownError : CustomLibText.UnknownError;
            doc.Dispose();
            return null;
        }

        // A returned "text" that differs from the editor replaces it as one undo step, clearing
        // _ops and rebuilding the parameters.
        if (root.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
        {
            var np = txt.GetString() ?? "";
            if (np != Editor.Text)
            {
                using (BatchEdit(CustomLibText.UndoStep))
                {
                    _ops.Clear();
                    Editor.Text = np;
                    RebuildParams(null);
                }

                // Inputs are marked changed only after the batch closes, and only when the text
                // actually changed.
                MarkInputsChanged();
            }
        }

        return doc;
    }


    /// <summary>把原生状态查询的逐项库警告整理成 路径 → 提示文字;无警告的项不在结果里。</summary>
    internal static Dictionary<string, string> ParseLibWarnings(JsonElement statuses)
    {
        var warn = new Dictionary<string, string>(StringComparer.Ordinal);
        if (statuses.ValueKind != JsonValueKind.Array) return warn;
        foreach (var it in statuses.EnumerateArray())
        {
            // Items without a non-empty warnings array or a paths array add nothing.
            if (!it.TryGetProperty("warnings", out var wa) || wa.ValueKind != JsonValueKind.Array || wa.GetArrayLength() == 0) continue;
            if (!it.TryGetProperty("paths", out var pa) || pa.ValueKind != JsonValueKind.Array) continue;
            // Empty warning strings are dropped before the rest are joined with the separator.
            var note = CustomLibText.LibWarning(
                it.TryGetProperty("lib_name", out var nm) ? nm.GetString() ?? "" : "",
                it.TryGetProperty("code", out var cc) ? cc.GetString() ?? "" : "",
                string.Join(CustomLibText.NoteSeparator, wa.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0)));
            foreach (var p in pa.EnumerateArray())
            {
                var path = p.GetString();
                // When two items name the same path, the later item's note wins.
                if (path is { Length: > 0 }) warn[path] = note;
            }
        }

        return warn;
    }

    /// <summary>工作文本含 [custom 段或行首 <c>custom</c> 键时才值得查询库状态。</summary>
    internal static bool HasCustomSection(string text)
        => text.Contains("[custom", StringComparison.Ordinal) || Regex.IsMatch(text, @"(?m)^\s*custom\s*[=.]");

    /// <summary>按给定文本查询库状态并整理出逐路径警告;查询失败时给空表。</summary>
    internal Dictionary<string, string> LibWarningsFor(string text)
    {
        // Skips the native call entirely when the text has no custom section.
        if (!HasCustomSection(text)) return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Today's local date is sent as yyyy-MM-dd.
            var op = new JsonObject { ["op"] = "status", ["today"] = DateTime.Now.ToString("yyyy-MM-dd") };
            var json = Native.CustomLibJson(_projectPath ?? "", text, op.ToJsonString());
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("statuses", out var st))
                return ParseLibWarnings(st);
        }
        catch (Exception)
        {
        }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private void ApplyLibWarnings(string text)
    {
        // The generation counter goes up even when the text has no custom section, which cancels
        // any query still queued; in that case the existing LibWarning values stay as they are.
        var gen = ++_libWarnGen;
        if (!HasCustomSection(text)) return;
        // The query runs at ApplicationIdle, after pending UI work.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // If another call came in while this was queued, this run is stale and does nothing.
            if (gen != _libWarnGen) return;
            var warn = LibWarningsFor(text);
            // Parameters with no warning get an empty string, which clears any earlier warning.
            foreach (var p in _allParams)
                p.LibWarning = warn.TryGetValue(p.Path, out var w) ? w : "";
        }), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>设置里记下的已挂载库路径(去重,不区分大小写)。</summary>
    internal static List<string> MountedLibs()
    {
        // The setting is one '|'-joined string. A missing or non-string value gives an empty list,
        // and blank pieces are dropped after trimming.
        var raw = LoadSettings()["custom_libs"] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : "";
        return raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Distinct keeps the first spelling of paths that differ only in case.
    /// </summary>
    internal static void SaveMountedLibs(IEnumerable<string> paths)
        => SaveSetting("custom_libs", string.Join("|", paths.Distinct(StringComparer.OrdinalIgnoreCase)));

    /// <summary>状态查询报 <c>newer</c> 或 <c>missing</c> 的挂载项名单,供提示是否要更新。</summary>
    internal List<(string Lib, int Index, string Note)> MountedLibUpdates()
    {
        var list = new List<(string, int, string)>();
        // Gives an empty list when the working text has no custom section.
        if (!HasCustomSection(WorkingText())) return list;
        foreach (var lib in MountedLibs())
        {
            // Mounted paths that no longer exist are skipped without a note.
            if (!File.Exists(lib)) continue;
            // Goes through CustomLibOp, so a returned "text" can also rewrite the editor.
            var doc = CustomLibOp(new JsonObject { ["op"] = "status", ["lib_path"] = lib }, out _);
            try
            {
                if (doc == null || !doc.RootElement.TryGetProperty("statuses", out var st)
                    || st.ValueKind != JsonValueKind.Array) continue;
                foreach (var it in st.EnumerateArray())
                {
                    var flags = it.GetProperty("flags").EnumerateArray().Select(f => f.GetString() ?? "").ToList();
                    if (!flags.Contains("newer") && !flags.Contains("missing")) continue;
                    var model = it.TryGetProperty("lib_name", out var nm) ? nm.GetString() ?? "" : "";
                    var code = it.TryGetProperty("code", out var cc) ? cc.GetString() ?? "" : "";
                    // Each entry records the library path, the item's "index" and a note built
                    // from the library name and code.
                    list.Add((lib, it.GetProperty("index").GetInt32(), CustomLibText.UpdateNote(model, code)));
                }
            }
            finally { doc?.Dispose(); }
        }
        return list;
    }
}
