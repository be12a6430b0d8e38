/*
 * Runs three export gate checks on the HTML 3D exporter and manages toolbox placeholder comments,
 * tool state readouts and saved tool drafts for the main window. Each gate builds or runs an input
 * envelope and passes it to InteractiveHtml3dExporter.ExportToFile. It then reads the written HTML
 * back through Engine3dGateChecks.ReadPayload and TacticalBinarySceneCodec, and reports one pass
 * flag and a joined note string through the supplied check callback. Placeholder collecting and
 * clearing derive a line's path the same way, from PlaceholderCommentRegex and then
 * PlaceholderDetailRegex. Tool drafts live in _toolDrafts: EnsureToolDraftsLoaded fills it once
 * from a JSON file, and PersistToolDraftsToDisk writes the whole map back.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GATE 18：無計算封包、封包無 scene、scene 無節點時，匯出必須拒絕（不得寫檔、不得退回假地形）。
        /// </summary>
        private static void RunGate18NoFallback(
            string outDir, Action<string, bool, string> check, JsonNode appNode)
        {
            // allRejected stays true only while every case is refused. The three inputs are no
            // envelope at all (null JSON), an envelope without scene, and a scene whose nodes
            // array is empty.
            var notes = new List<string>();
            var allRejected = true;
            var cases = new (string name, string? json)[]
            {
                ("無計算封包", null),
                ("封包無 scene", "{\"ok\":true}"),
                ("scene 無節點", "{\"ok\":true,\"scene\":{\"nodes\":[]}}"),
            };
            // Each case writes to its own file name, so the no-file test of one case cannot be
            // affected by another case's output.
            for (var i = 0; i < cases.Length; i++)
            {
                var path = Path.Combine(outDir, $"no_fallback_{i}.html");
                // For the first case doc is null, so doc?.RootElement hands the exporter a null
                // envelope.
                using var doc = cases[i].json is null ? null : JsonDocument.Parse(cases[i].json!);
                try
                {
                    InteractiveHtml3dExporter.ExportToFile(path, doc?.RootElement, appNode,
                        new InteractiveHtml3dExporter.ExportMetadata
                        {
                            ProjectName = "No scene",
                            IsLicensed = true,
                            HudLanguage = "en"
                        });
                    // Reaching this line means the export did not throw, so the gate fails
                    // whatever the file holds.
                    allRejected = false;
                    var meshNotes = "";
                    // If a file was written, its payload is decoded and the mesh names with their
                    // summary notes go into the note, to show what was exported in place of a
                    // refusal.
                    if (File.Exists(path))
                    {
                        using var payload = Engine3dGateChecks.ReadPayload(File.ReadAllText(path, Encoding.UTF8));
                        if (payload is not null)
                        {
                            var package = TacticalBinarySceneCodec.DecodeFromBase64(
                                payload.RootElement.GetProperty("binarySceneB64").GetString());
                            meshNotes = string.Join("、", package.Meshes.Select(
                                m => m.Name + "（" + m.SummaryNote + "）"));
                        }
                    }
                    notes.Add(cases[i].name + "：仍匯出（網格 " + meshNotes + "）");
                }
                catch (InvalidOperationException ex)
                {
                    // A case counts as rejected only when the message equals
                    // ExportText.Html3dNeedRun and no file exists. A different
                    // InvalidOperationException message, or a file left behind, fails the gate.
                    // Exceptions of other types are not caught here and leave the gate.
                    var refused = ex.Message == ExportText.Html3dNeedRun;
                    var noFile = !File.Exists(path);
                    allRejected &= refused && noFile;
                    notes.Add(cases[i].name + "：拒絕匯出「" + ex.Message + "」" +
                              (noFile ? "、未寫檔" : "、仍寫出檔案"));
                }
            }
            check("Gate18_NoFakeFallbackTerrain", allRejected, string.Join("；", notes));
        }

        /// <summary>
        /// GATE 19：實跑 examples/outflow_demo.toml，滯洪池水位動畫須帶 static_time_s；
        /// 以 zh-TW／en／ja 各匯出一次、解碼封包，確認水面位於池底以上且等於最高水位、
        /// 東西寬度足夠，且 notes 帶有該語系之時刻說明。
        /// </summary>
        private static void RunGate19StaticWater(
            string outDir, Action<string, bool, string> check, JsonNode appNode)
        {
            // The example TOML is run by Native.Run with its own directory as the base path, and
            // stdout is parsed as the result envelope.
            var path = FindRepoFile(Path.Combine("examples", "outflow_demo.toml"));
            var stdout = Native.Run(File.ReadAllText(path, Encoding.UTF8),
                Path.GetDirectoryName(path)!, null, null);
            using var envelope = JsonDocument.Parse(stdout);
            var scene = envelope.RootElement.GetProperty("scene");
            // First throws if no animation name starts with the pond water level prefix, so a
            // missing animation ends the gate with an exception rather than a failed check.
            var first = scene.GetProperty("animations").EnumerateArray().First(a =>
                (a.GetProperty("name").GetString() ?? "")
                    .StartsWith("滯洪池水位", StringComparison.Ordinal));
            var track = first.GetProperty("tracks").EnumerateArray().First(t =>
                t.GetProperty("type").GetString() == "translation");
            // The translation track's node index selects the scene node, and that node's name is
            // later used to find the same mesh in the decoded package.
            var node = track.GetProperty("node").GetInt32();
            var mesh = scene.GetProperty("nodes")[node];
            var wname = mesh.GetProperty("name").GetString() ?? "";
            // The node origin's z component is taken as the pond floor, and the highest z among
            // the track's translation values is taken as the highest water level.
            var floor = mesh.GetProperty("origin")[2].GetDouble();
            var high = track.GetProperty("values").EnumerateArray().Max(v => v[2].GetDouble());
            var hasStatic = first.TryGetProperty("static_time_s", out var stProp)
                && stProp.ValueKind == JsonValueKind.Number;

            var notes = new List<string> {
                $"核心：池底 {floor:F2} m、最高水位 {high:F2} m、static_time_s " +
                (hasStatic ? stProp.GetDouble().ToString("F3") : "無") };
            // The gate can pass only if the animation carries a numeric static_time_s.
            var ok = hasStatic;
            foreach (var lang in new[] { "zh-TW", "en", "ja" })
            {
                // static_label is an object keyed zh, en and ja, and zh-TW maps to the zh key. If
                // it is absent the label is empty, and the noted test below fails.
                var label = first.TryGetProperty("static_label", out var sl)
                    && sl.ValueKind == JsonValueKind.Object
                    ? sl.GetProperty(lang == "zh-TW" ? "zh" : lang).GetString() ?? ""
                    : "";
                var htmlPath = Path.Combine(outDir, "static_moment_" + lang + ".html");
                InteractiveHtml3dExporter.ExportToFile(htmlPath, envelope.RootElement, appNode,
                    new InteractiveHtml3dExporter.ExportMetadata
                    {
                        ProjectName = "outflow_demo", IsLicensed = true, HudLanguage = lang
                    });
                // The exporter is expected to have written a payload for this real envelope, hence
                // the null-forgiving dereference.
                using var payload = Engine3dGateChecks.ReadPayload(File.ReadAllText(htmlPath, Encoding.UTF8));
                var package = TacticalBinarySceneCodec.DecodeFromBase64(
                    payload!.RootElement.GetProperty("binarySceneB64").GetString());
                var water = package.Meshes.First(x => x.Name == wname);
                var top = double.MinValue;
                var minX = double.MaxValue;
                var maxX = double.MinValue;
                // RelativeVertices is a flat run of x, y, z triples, and the condition stops
                // before a trailing incomplete triple. Heights are made absolute by adding
                // package.OriginZ, while x stays relative because only the width is used.
                for (var i = 0; i + 2 < water.RelativeVertices.Length; i += 3)
                {
                    top = Math.Max(top, package.OriginZ + water.RelativeVertices[i + 2]);
                    minX = Math.Min(minX, water.RelativeVertices[i]);
                    maxX = Math.Max(maxX, water.RelativeVertices[i]);
                }
                var notesNode = payload.RootElement.TryGetProperty("notes", out var notesProp)
                    && notesProp.ValueKind == JsonValueKind.Array
                    ? notesProp.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                    : new List<string>();
                // Example: with floor 10 and high 12, top must be at least 11 and within 0.05 of
                // 12, so 11.97 passes and 11.90 fails.
                var inWater = top >= floor + 0.5 * (high - floor) && Math.Abs(top - high) < 0.05;
                // The water surface must span more than 5 m in x.
                var spans = maxX - minX > 5.0;
                // The label must appear as an ordinal substring of at least one payload note.
                var noted = label.Length > 0 && notesNode.Any(x => x.Contains(label, StringComparison.Ordinal));
                ok &= inWater && spans && noted;
                // The First call inside the note runs only when noted is true, so it cannot throw
                // here.
                notes.Add($"{lang}：水面高程 {top:F2} m（{(inWater ? "池底以上、等於最高水位" : "未高於池底")}）、東西寬 {maxX - minX:F1} m、時刻說明{(noted ? "「" + notesNode.First(x => x.Contains(label, StringComparison.Ordinal)) + "」" : "缺")}");
            }
            check("Gate19_StaticMomentPondWater", ok, string.Join("；", notes));
        }

        /// <summary>
        /// GATE 20：封包移除 scene.node_labels 後，匯出所得之節點標籤須與原封包逐筆相同
        /// （en／ja 各比對一次）。
        /// </summary>
        private static void RunGate20ArchiveLabels(
            string outDir, Action<string, bool, string> check, JsonDocument bcEnv, JsonNode appNode)
        {
            // 「舊封包：無 node_labels」：同一封包移除該鍵再送匯出。
            var trimNode = JsonNode.Parse(bcEnv.RootElement.GetRawText())!;
            // Remove reports whether the key existed. If it did not, ok starts false and the note
            // is prefixed to say the test envelope had no node_labels.
            var hadLabels = trimNode["scene"]!.AsObject().Remove("node_labels");
            using var trimmed = JsonDocument.Parse(trimNode.ToJsonString());
            var notes = new List<string>();
            var ok = hadLabels;
            foreach (var lang in new[] { "en", "ja" })
            {
                // The current export uses the untouched envelope and passes null as the last
                // argument. The archived export uses the trimmed envelope and passes
                // Engine3dBracedCutToml.
                var current = ExportNodeLabels(outDir, appNode, lang, bcEnv.RootElement, "current", null!);
                var archived = ExportNodeLabels(outDir, appNode, lang, trimmed.RootElement, "archived", Engine3dBracedCutToml);
                // An empty label string gives a count of 0. Otherwise the labels are parsed as a
                // JSON object and their properties are counted.
                var count = current.Length == 0 ? 0 : JsonDocument.Parse(current).RootElement.EnumerateObject().Count();
                // A match needs at least one label and exact string equality, so a difference in
                // property order or spacing also fails.
                var same = count > 0 && archived == current;
                ok &= same;
                notes.Add($"{lang}：計算時對照 {count} 筆；無 node_labels 之封包{(archived.Length == 0 ? "未補算（nodeLabels 缺）" : (same ? "經核心補算，逐筆相同" : "補算結果不同"))}");
            }
            check("Gate20_ArchiveNodeLabelsFromCore", ok,
                (hadLabels ? "" : "測試封包原無 node_labels；") + string.Join("；", notes));
        }

        public event Action<string, Dictionary<string, object?>>? PromoteToolToScratchpadRequested;

        /// <summary>
        /// Line endings are normalised to LF, and reported line numbers are 1-based. The fallback
        /// description is chosen by RefNames.ContentLanguage of the whole text, not of the single
        /// line.
        /// </summary>
        public static List<ToolPlaceholderInfo> CollectUnconfirmedPlaceholders(string tomlText)
        {
            var result = new List<ToolPlaceholderInfo>();
            if (string.IsNullOrWhiteSpace(tomlText)) return result;

            var lines = tomlText.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var match = PlaceholderCommentRegex.Match(line);
                if (!match.Success) continue;

                var body = match.Groups["body1"].Value.Trim();
                var detail = PlaceholderDetailRegex.Match(body);
                // A detailed match yields path, value and optional description. Without one, the
                // whole trimmed body becomes the path and the value is empty.
                if (detail.Success)
                {
                    result.Add(new ToolPlaceholderInfo(
                        detail.Groups["path"].Value.Trim(),
                        detail.Groups["val"].Value.Trim(),
                        detail.Groups["desc"].Success ? detail.Groups["desc"].Value.Trim() : RefNames.PickFor(RefNames.ContentLanguage(tomlText), "工具箱帶入之合成預設值，請於簽證前核對", "Synthesised default from the toolbox; check it before sign-off", "ツールボックスから取り込んだ合成既定値。署名前に確認すること"),
                        line.Trim(),
                        i + 1));
                }
                else
                {
                    result.Add(new ToolPlaceholderInfo(body, "", RefNames.PickFor(RefNames.ContentLanguage(tomlText), "工具箱帶入之合成預設值，請於簽證前核對", "Synthesised default from the toolbox; check it before sign-off", "ツールボックスから取り込んだ合成既定値。署名前に確認すること"), line.Trim(), i + 1));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads WorkingText(), while ConfirmAndClearPlaceholders reads Editor.Text directly.
        /// </summary>
        public List<ToolPlaceholderInfo> CollectUnconfirmedPlaceholders()
        {
            return CollectUnconfirmedPlaceholders(WorkingText());
        }

        /// <summary>
        /// A null confirmedPaths removes every placeholder line. Otherwise paths are trimmed and
        /// compared without regard to case, and the method returns how many lines were removed.
        /// </summary>
        public int ConfirmAndClearPlaceholders(IEnumerable<string>? confirmedPaths = null)
        {
            var text = Editor?.Text ?? "";
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var confirmedSet = confirmedPaths != null
                ? new HashSet<string>(confirmedPaths.Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase)
                : null;

            // If the text contains any CRLF, every line is rejoined with CRLF, so mixed endings
            // come out uniform.
            var lineEnding = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var cleanedLines = new List<string>(lines.Length);
            var clearedCount = 0;

            foreach (var line in lines)
            {
                var match = PlaceholderCommentRegex.Match(line);
                if (match.Success)
                {
                    var body = match.Groups["body1"].Value.Trim();
                    var detail = PlaceholderDetailRegex.Match(body);
                    // The path is derived exactly as in CollectUnconfirmedPlaceholders, so paths
                    // returned there match here.
                    var path = detail.Success ? detail.Groups["path"].Value.Trim() : body;
                    if (confirmedSet == null || confirmedSet.Contains(path))
                    {
                        clearedCount++;
                        continue;
                    }
                }
                cleanedLines.Add(line);
            }

            // The editor is touched only when something was removed, so a call that removes
            // nothing adds no undo step.
            if (clearedCount > 0 && Editor != null)
            {
                // The text replacement, the change update and the edit record share one batch, and
                // the record key gets a fresh GUID on each call.
                using (BatchEdit(ToolboxText.UndoConfirmPlaceholders(clearedCount)))
                {
                    Editor.Text = string.Join(lineEnding, cleanedLines);
                    UpdateChangedText();
                    RecordEdit(ToolboxText.UndoConfirmPlaceholders(clearedCount), "placeholder-confirm:" + Guid.NewGuid().ToString("N"));
                }

                // Runs after the batch has closed.
                MarkInputsChanged();
            }

            return clearedCount;
        }

        internal JsonElement? ToolOutput => _toolOut;

        internal string? ToolError => _toolError;

        internal string? ToolPlain => _toolPlain;

        internal int ToolCount => _tools?.Count ?? 0;

        internal string? ActiveToolName => _tool?.Name;

        internal ToolSketchView? ActiveToolSketch => _toolSketch;

        /// <summary>
        /// Counts only list items whose Tag is a string and that are visible, so items with other
        /// tags are never counted.
        /// </summary>
        internal int VisibleToolItemCount
        {
            get
            {
                var list = ToolList;
                if (list == null) return 0;
                return list.Items.OfType<ListBoxItem>()
                    .Count(i => i.Tag is string && i.Visibility == Visibility.Visible);
            }
        }

        internal IReadOnlyList<string> AllToolNames =>
            (_tools ?? new List<ToolDef>()).Select(t => t.Name).ToList();

        /// <summary>
        /// Collects text only from visible rows whose warning box is visible and whose warning text
        /// is not blank. ActiveToolConversionNotices below applies the same rule to the conversion
        /// box.
        /// </summary>
        internal IReadOnlyList<string> ActiveToolSoftWarnings =>
            _toolInputs.Values
                .Where(x => x.Row.Visibility == Visibility.Visible
                            && x.WarnBox.Visibility == Visibility.Visible
                            && !string.IsNullOrWhiteSpace(x.WarnText.Text))
                .Select(x => x.WarnText.Text)
                .ToList();

        internal IReadOnlyList<string> ActiveToolConversionNotices =>
            _toolInputs.Values
                .Where(x => x.Row.Visibility == Visibility.Visible
                            && x.ConvBox.Visibility == Visibility.Visible
                            && !string.IsNullOrWhiteSpace(x.ConvText.Text))
                .Select(x => x.ConvText.Text)
                .ToList();

        /// <summary>
        /// A UX test directory, when set, replaces the per-user application data location.
        /// </summary>
        private string ToolDraftsFilePath
        {
            get
            {
                if (_uxTestDir == null)
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleRen", "tool_drafts.json");
                }
                return Path.Combine(Path.GetFullPath(_uxTestDir), "tool_drafts.json");
            }
        }

        /// <summary>
        /// Blank or unknown categories get a rank equal to the array length, after every listed
        /// category. For example, with five listed categories an unlisted one ranks 5.
        /// </summary>
        private static int GetCategorySortRank(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return CategorySortOrder.Length;
            var rank = Array.IndexOf(CategorySortOrder, category.Trim());
            return rank < 0 ? CategorySortOrder.Length : rank;
        }

        private void EnsureToolDraftsLoaded()
        {
            // The flag is set before reading, so a missing or corrupt file is not read again on
            // later calls.
            if (_toolDraftsLoaded) return;
            _toolDraftsLoaded = true;
            try
            {
                var path = ToolDraftsFilePath;
                if (!File.Exists(path)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                foreach (var tool in doc.RootElement.EnumerateObject())
                {
                    if (tool.Value.ValueKind != JsonValueKind.Object) continue;
                    // The ToolboxDraftKey entry holds only the market choice and is never loaded
                    // as a tool draft.
                    if (tool.Name == ToolboxDraftKey)
                    {
                        if (tool.Value.TryGetProperty("_market", out var market)
                            && market.ValueKind == JsonValueKind.String)
                        {
                            _toolMarketUserChoice = NormalizeToolMarket(market.GetString());
                        }
                        continue;
                    }
                    // Non-string fields are skipped, and a tool with no string fields adds
                    // nothing. A loaded tool replaces any in-memory draft of the same name.
                    var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var field in tool.Value.EnumerateObject())
                    {
                        if (field.Value.ValueKind != JsonValueKind.String) continue;
                        var value = field.Value.GetString();
                        if (value != null) fields[field.Name] = value;
                    }
                    if (fields.Count > 0) _toolDrafts[tool.Name] = fields;
                }
            }
            catch
            {
                // 草稿檔損毀或無法讀取時視同無草稿。
            }
        }

        /// <summary>
        /// Rewrites the whole file from memory. Tools with empty field maps are left out, and the
        /// market entry is written only once the user has chosen one.
        /// </summary>
        private void PersistToolDraftsToDisk()
        {
            try
            {
                var path = ToolDraftsFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var root = new JsonObject();
                foreach (var (toolName, fields) in _toolDrafts)
                {
                    if (fields.Count == 0) continue;
                    var obj = new JsonObject();
                    foreach (var (key, value) in fields)
                    {
                        obj[key] = value;
                    }
                    root[toolName] = obj;
                }
                if (_toolMarketUserChoice != null)
                {
                    root[ToolboxDraftKey] = new JsonObject { ["_market"] = _toolMarketUserChoice };
                }
                File.WriteAllText(path, root.ToJsonString());
            }
            catch
            {
                // 草稿落盤失敗不影響操作。
            }
        }
    }
}
