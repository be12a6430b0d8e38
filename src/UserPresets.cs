/*
 * Stores named JSON element templates ("presets") in a per-user JSON file, supplies built-in
 * Taiwan-standard templates when no file exists or the file cannot be read, and exchanges
 * templates with other users through team-pack files. Every preset is keyed by the pair (kind,
 * name), where kind is an array path with numeric segments replaced by "*". Writes follow a
 * read-modify-write cycle: Add and ImportTeamPack read through LoadForWrite, while Remove and
 * RestoreTaiwanBuiltins read through Load, and then all of them rewrite the whole list via Save.
 * Team packs reuse the same item layout inside a root object that also carries team metadata.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio;

/// <summary>使用者組別的儲存 —— 作用域只有「使用者」: %APPDATA%\HyGeoWorks\presets.json (可用 PathOverride 改路徑),
/// 跨工程共用範本組別。組別是把構件 JSON 某陣列中的一筆元素存成具名範本。
/// 檔案不存在或讀不到時, 提供 App 內建的台灣標準組別。
/// 格式 { "version": 1, "items": [ { kind, name, saved, element }, ... ] },
/// kind = 陣列路徑去 key 化 ("swc.slopes.0.model.layers" → "swc.slopes.*.model.layers")。</summary>
internal static class UserPresets
{
    /// <summary>
    /// Written as "version" into both the preset file and team packs; neither LoadForWrite nor
    /// ReadTeamPack reads it back.
    /// </summary>
    internal const int CurrentFormatVersion = 1;

    /// <summary>團隊包格式代號。</summary>
    internal const string TeamPackFormat = "dalleren-team-presets";

    /// <summary>內建組別的「儲存時間」欄位文字。</summary>
    internal const string BuiltinStamp = "內建台灣標準";

    /// <summary>一筆範本 (不可變)。</summary>
    internal sealed record Preset(string Kind, string Name, string Saved, JsonObject Element);

    /// <summary>可由 App 於啟動時設定, 改用另一個範本檔。</summary>
    internal static string? PathOverride;

    /// <summary>
    /// The default folder is "DalleRen" under ApplicationData, regardless of the folder named in
    /// the class summary.
    /// </summary>
    internal static string FilePath =>
        PathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalleRen", "presets.json");

    /// <summary>陣列路徑 → kind (數字鍵替換成 *)。</summary>
    internal static string KindOf(string arrayPath) =>
        string.Join(".", arrayPath.Split('.').Select(s => s.All(char.IsDigit) ? "*" : s));

    /// <summary>▦ 列出所有… 列標籤: ⭐ 後面的名稱在這一側轉成當前 UI 語系的文字,
    /// 畫面只需在餵 ItemsSource 前過一次這裡。</summary>
    internal static string DisplayTemplateLabel(string label)
        => label.StartsWith("⭐ ", StringComparison.Ordinal)
            ? "⭐ " + PresetText.DisplayName(label[2..])
            : label;

    /// <summary>App 內建的台灣標準組別 (土層、擋土牆、排水溝、箱涵)。</summary>
    internal static List<Preset> GetTaiwanBuiltinPresets()
    {
        // Each call parses the JSON text again, so every caller gets fresh JsonObject instances
        // and changing one never affects later calls; the cast assumes each literal below is a
        // JSON object.
        static Preset Make(string kind, string name, string json) =>
            new(kind, name, BuiltinStamp, (JsonObject)JsonNode.Parse(json)!);

        // Nine entries: four soil layers, two walls, two ditches and one culvert. Their kinds are
        // already in the starred form that KindOf produces, so ForArray can match them directly.
        return
        [
            Make("swc.slopes.*.model.layers", "台灣常見紅土礫石層（台地洪積層）", """
                {
                  "hatch": "laterite",
                  "soil": {
                    "name": "紅土礫石層",
                    "gamma": 19.5,
                    "gamma_sat": 20.5,
                    "c": 12.0,
                    "phi_deg": 31.0
                  }
                }
                """),
            Make("swc.slopes.*.model.layers", "台灣常見砂頁岩互層（西部麓山帶）", """
                {
                  "hatch": "sand_shale",
                  "soil": {
                    "name": "砂頁岩互層",
                    "gamma": 21.0,
                    "gamma_sat": 22.0,
                    "c": 24.0,
                    "phi_deg": 32.0
                  }
                }
                """),
            Make("swc.slopes.*.model.layers", "台灣常見風化塊狀砂岩基盤", """
                {
                  "hatch": "sandstone",
                  "soil": {
                    "name": "風化塊狀砂岩",
                    "gamma": 22.5,
                    "gamma_sat": 23.0,
                    "c": 45.0,
                    "phi_deg": 36.0
                  }
                }
                """),
            Make("swc.slopes.*.model.layers", "台灣常見坡積崩積土層", """
                {
                  "hatch": "colluvium",
                  "soil": {
                    "name": "坡積崩積土層",
                    "gamma": 18.8,
                    "gamma_sat": 19.8,
                    "c": 8.0,
                    "phi_deg": 28.0
                  }
                }
                """),
            Make("swc.walls", "台灣標準 RC 懸臂式擋土牆（H=4.0m）", """
                {
                  "backfill": { "gamma": 18.5, "phi_deg": 32.0, "slope_deg": 0.0 },
                  "pressure": { "method": "rankine" },
                  "surcharge_kpa": 10.0,
                  "base_friction": 0.58,
                  "bearing": {
                    "type": "meyerhof",
                    "soil": { "c_kpa": 10.0, "phi_deg": 32.0, "gamma": 19.5, "embed_depth_m": 1.0, "gamma_above": 18.5 }
                  },
                  "seismic": { "kh": 0.16, "kv": 0.0, "increment_height_ratio": 0.6 },
                  "foundation": "soil",
                  "key_depth_m": 0.45,
                  "key_width_m": 0.40,
                  "key_x_m": 0.75,
                  "drainage": {
                    "weep_diameter_m": 0.10,
                    "spacing_h_m": 2.0,
                    "spacing_v_m": 1.0,
                    "base_course_m": 0.10,
                    "wall_length_m": 40.0,
                    "joint_spacing_m": 20.0
                  },
                  "section": {
                    "type": "inverted_t",
                    "height_m": 4.0,
                    "stem_top_m": 0.30,
                    "stem_bottom_m": 0.40,
                    "base_thickness_m": 0.45,
                    "toe_m": 0.75,
                    "heel_m": 1.65,
                    "concrete_unit_weight": 24.0,
                    "surcharge_vertical": true,
                    "fc_kgf_cm2": 280.0,
                    "fy_kgf_cm2": 4200.0,
                    "stem_bar": "D16",
                    "stem_spacing_cm": 15.0
                  }
                }
                """),
            Make("swc.walls", "台灣標準混凝土重力式擋土牆（H=2.5m）", """
                {
                  "backfill": { "gamma": 18.5, "phi_deg": 30.0, "slope_deg": 0.0 },
                  "pressure": { "method": "coulomb", "wall_friction_deg": 15.0 },
                  "surcharge_kpa": 10.0,
                  "base_friction": 0.55,
                  "bearing": { "type": "allowable", "qa_kpa": 200.0 },
                  "seismic": { "kh": 0.16, "kv": 0.0, "increment_height_ratio": 0.6 },
                  "foundation": "soil",
                  "section": {
                    "type": "gravity",
                    "height_m": 2.5,
                    "top_width_m": 0.50,
                    "base_width_m": 1.65,
                    "front_slope": 0.10,
                    "unit_weight": 23.0
                  }
                }
                """),
            Make("swc.ditches", "台灣標準矩形混凝土 U型溝（60×70cm）", """
                {
                  "length_m": 80.0,
                  "section": { "shape": "rectangular", "width": 0.60 },
                  "n": 0.015,
                  "slope": 0.015,
                  "ditch_depth_m": 0.70,
                  "lining": { "type": "concrete" },
                  "perennial": false,
                  "rational": { "area_ha": 0.80, "c": 0.80, "tc_min": 10.0, "return_period": 25 }
                }
                """),
            Make("swc.ditches", "台灣標準矩形混凝土 U型溝（80×90cm 主幹溝）", """
                {
                  "length_m": 120.0,
                  "section": { "shape": "rectangular", "width": 0.80 },
                  "n": 0.015,
                  "slope": 0.012,
                  "ditch_depth_m": 0.90,
                  "lining": { "type": "concrete" },
                  "perennial": false,
                  "rational": { "area_ha": 1.80, "c": 0.82, "tc_min": 12.0, "return_period": 25 }
                }
                """),
            Make("swc.culverts", "台灣標準單孔 RC 箱涵（1.5×1.5m）", """
                {
                  "barrel": { "shape": "box", "span_m": 1.50, "rise_m": 1.50 },
                  "inlet": { "chart": 8, "scale": "1" },
                  "n": 0.013,
                  "length_m": 25.0,
                  "inlet_invert_elev": 20.30,
                  "outlet_invert_elev": 20.00,
                  "design_q_cms": 4.50,
                  "tailwater_depth_m": 0.80,
                  "hw_d_rule": { "type": "max", "limit": 1.2 },
                  "max_outlet_velocity_mps": 5.0
                }
                """),
        ];
    }

    /// <summary>items 陣列 → 範本清單 (略過缺 element、kind 或 name 的條目)。</summary>
    private static List<Preset> ParsePresetArray(JsonArray? arr) =>
        (arr ?? new JsonArray())
            .OfType<JsonObject>()
            .Where(o => o["element"] is JsonObject)
            .Select(o => new Preset(
                o["kind"]?.GetValue<string>() ?? "",
                o["name"]?.GetValue<string>() ?? "",
                o["saved"]?.GetValue<string>() ?? "",
                (JsonObject)o["element"]!.DeepClone()))
            .Where(p => !string.IsNullOrWhiteSpace(p.Kind) && !string.IsNullOrWhiteSpace(p.Name))
            .ToList();

    /// <summary>列出所有使用者範本 (檔案不存在或讀檔失敗 → 內建台灣標準組別)。</summary>
    internal static List<Preset> Load()
    {
        // Read or parse failures fall back to the built-ins. InvalidOperationException is caught
        // because GetValue<string> throws it when kind, name or saved holds a non-string JSON
        // value.
        try
        {
            return LoadForWrite();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The fallback is not written to disk here. Callers that go on to Save will persist
            // the built-ins in place of the file they could not read.
            return GetTaiwanBuiltinPresets();
        }
    }

    /// <summary>Like Load, but a read or parse failure of an existing file propagates instead of
    /// falling back to built-ins, so a later Save cannot overwrite the user's file. A file that
    /// parses but has no "items" array, or a root that is not an object, yields an empty list rather
    /// than the built-ins.</summary>
    private static List<Preset> LoadForWrite() =>
        File.Exists(FilePath)
            ? ParsePresetArray((JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject)?["items"] as JsonArray)
            : GetTaiwanBuiltinPresets();

    /// <summary>
    /// Builds the "items" array that both Save and ExportTeamPack write out.
    /// </summary>
    private static JsonArray SerializeItems(IEnumerable<Preset> all)
    {
        var items = new JsonArray();
        // Each element is cloned because a JsonNode that already has a parent cannot be added to
        // another container. Cloning keeps the preset's own Element free of any parent, so the
        // same preset can be serialized again later.
        foreach (var p in all)
            items.Add(new JsonObject
            {
                ["kind"] = p.Kind, ["name"] = p.Name, ["saved"] = p.Saved,
                ["element"] = p.Element.DeepClone()
            });
        return items;
    }

    private static void Save(List<Preset> all)
    {
        var items = SerializeItems(all);
        // Creates the target folder on first use, since the default location may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The temp file sits next to the target, so the move below is a rename within the same
        // folder.
        var tmp = FilePath + ".tmp";
        // The whole list is rewritten on every save; there are no partial updates.
        var rootNode = new JsonObject { ["version"] = CurrentFormatVersion, ["items"] = items };
        File.WriteAllText(tmp, rootNode.ToJsonString(JsonWriteOpts));
        File.Move(tmp, FilePath, overwrite: true); // 原子換檔: 寫到一半 App 若被關掉, 舊檔仍在, 絕不留半截壞檔
    }

    /// <summary>某陣列路徑可套用的範本 (依路徑的 kind 過濾)。</summary>
    internal static List<Preset> ForArray(string arrayPath)
    {
        var kind = KindOf(arrayPath);
        // Goes through Load, so an unreadable or missing file shows the built-ins rather than an
        // empty list.
        return Load().Where(p => p.Kind == kind).ToList();
    }

    /// <summary>
    /// Saves a copy of one array element as a named preset under the kind derived from arrayPath.
    /// </summary>
    internal static void Add(string arrayPath, string name, JsonObject element)
    {
        // Add works on whatever LoadForWrite returns. On the first save with no file this means the
        // built-ins are written alongside the new preset, not dropped.
        var all = LoadForWrite();
        // Paths with different indices share one kind. For example, "swc.slopes.0.model.layers"
        // and "swc.slopes.3.model.layers" both give "swc.slopes.*.model.layers", so a name saved
        // from either one replaces the other.
        var kind = KindOf(arrayPath);
        all.RemoveAll(p => p.Kind == kind && p.Name == name);   // 同路徑同名覆蓋
        // The timestamp uses local time in the form "yyyy-MM-dd HH:mm". The element is cloned so
        // that later edits to the caller's object do not change the stored preset.
        all.Add(new Preset(kind, name, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), (JsonObject)element.DeepClone()));
        Save(all);
    }

    /// <summary>
    /// Takes a kind directly, not an array path, so callers pass Preset.Kind as it is.
    /// </summary>
    internal static void Remove(string kind, string name)
    {
        var all = Load();
        // Saves only when at least one entry matched, so removing a name that is not present
        // leaves the disk untouched, including when no file exists.
        if (all.RemoveAll(p => p.Kind == kind && p.Name == name) > 0)
            Save(all);
    }

    /// <summary>
    /// Decides what happens when an incoming preset has the same kind and name as one already
    /// stored: replace it, or keep the stored one.
    /// </summary>
    internal enum ConflictStrategy { Overwrite, KeepExisting }

    /// <summary>恢復 App 內建台灣標準組別; 回傳新增或覆寫的筆數。</summary>
    internal static int RestoreTaiwanBuiltins(ConflictStrategy conflict = ConflictStrategy.KeepExisting)
    {
        var all = Load();
        var added = 0;
        foreach (var b in GetTaiwanBuiltinPresets())
        {
            // Built-ins are matched by kind and name only, so a user preset that reuses a built-in
            // name counts as already present.
            var i = all.FindIndex(p => p.Kind == b.Kind && p.Name == b.Name);
            if (i < 0)
            {
                all.Add(b);
                // The returned count includes both new entries and overwritten ones.
                added++;
            }
            else if (conflict == ConflictStrategy.Overwrite)
            {
                all[i] = b;
                added++;
            }
        }

        // With no file, Load returns the built-ins themselves, so under KeepExisting all nine
        // match and added stays 0. This second condition still writes them out so that they become
        // a real file.
        if (added > 0 || !File.Exists(FilePath))
            Save(all);
        return added;
    }

    private static readonly JsonSerializerOptions JsonWriteOpts = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Pack metadata as read back by ReadTeamPack, with defaults filled in for missing fields.
    /// </summary>
    internal sealed record TeamPackMeta(string TeamName, string PackVersion, string Author, string ExportedAt, string Description);

    /// <summary>
    /// Per-import counts returned to the caller: new entries, replaced entries and entries left as
    /// they were.
    /// </summary>
    internal sealed record ImportSummary(TeamPackMeta Meta, int Added, int Updated, int Skipped);

    internal static void ExportTeamPack(string path, string teamName, string packVersion, string author,
        string description = "", IEnumerable<Preset>? items = null)
    {
        // When no items are passed, the current list from Load is exported, which is the built-ins
        // if the user file is missing or unreadable.
        var all = (items ?? Load()).ToList();

        var exportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // Blank metadata gets defaults: PresetText.DefaultTeamName, "1.0.0", and the OS user name
        // for the author. The description is null-checked because callers may pass null despite
        // the "" default.
        var root = new JsonObject
        {
            ["format"] = TeamPackFormat, ["version"] = CurrentFormatVersion,
            ["team_name"] = string.IsNullOrWhiteSpace(teamName) ? PresetText.DefaultTeamName : teamName.Trim(),
            ["pack_version"] = string.IsNullOrWhiteSpace(packVersion) ? "1.0.0" : packVersion.Trim(),
            ["author"] = string.IsNullOrWhiteSpace(author) ? Environment.UserName : author.Trim(),
            ["exported_at"] = exportedAt, ["description"] = description?.Trim() ?? "",
            ["items"] = SerializeItems(all)
        };

        // GetFullPath turns a bare file name such as "pack.json" into a path under the current
        // directory, so a folder name is available to create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Unlike Save, this writes straight to the target path with no temp file.
        File.WriteAllText(path, root.ToJsonString(JsonWriteOpts));
    }

    internal static (TeamPackMeta Meta, List<Preset> Items) ReadTeamPack(string path)
    {
        // Only the root type is checked. The "format" and "version" fields are not examined, so
        // any JSON object with an "items" array is accepted.
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
            throw new InvalidDataException(PresetText.InvalidPackFile);

        var items = ParsePresetArray(root["items"] as JsonArray);
        // Missing fields get defaults here, but a field present with a non-string value throws
        // from GetValue<string>. A missing pack_version becomes "1.0", not the "1.0.0" that export
        // writes.
        var meta = new TeamPackMeta(
            root["team_name"]?.GetValue<string>() ?? PresetText.UnnamedTeam,
            root["pack_version"]?.GetValue<string>() ?? "1.0",
            root["author"]?.GetValue<string>() ?? PresetText.UnknownAuthor,
            root["exported_at"]?.GetValue<string>() ?? "",
            root["description"]?.GetValue<string>() ?? "");
        return (meta, items);
    }

    internal static ImportSummary ImportTeamPack(string path, ConflictStrategy conflict)
    {
        var (meta, incoming) = ReadTeamPack(path);
        // An unreadable existing file throws here before anything is saved. When no file exists,
        // the built-ins form the base that the pack merges into.
        var all = LoadForWrite();
        int added = 0, updated = 0, skipped = 0;
        // For example, team "TeamA" with pack version "1.2.0" stamps each imported preset's Saved
        // field as "TeamA v1.2.0". Only a blank team_name in the file falls back to the current
        // local time.
        var stamp = string.IsNullOrWhiteSpace(meta.TeamName)
            ? DateTime.Now.ToString("yyyy-MM-dd HH:mm")
            : meta.TeamName + " v" + meta.PackVersion;

        foreach (var inc in incoming)
        {
            // The search runs against the growing list. If a pack holds two entries with the same
            // kind and name, the second one finds the first and is counted as updated or skipped.
            var i = all.FindIndex(p => p.Kind == inc.Kind && p.Name == inc.Name);
            // The incoming Saved value is replaced by the stamp, and each stored preset gets its
            // own clone of the element.
            var preset = inc with
            {
                Saved = stamp,
                Element = (JsonObject)inc.Element.DeepClone()
            };
            if (i < 0)
            {
                all.Add(preset);
                added++;
            }
            else if (conflict == ConflictStrategy.Overwrite)
            {
                all[i] = preset;
                updated++;
            }
            else
            {
                skipped++;
            }
        }

        // Saves even when every entry was skipped, so an import always rewrites the file, and
        // creates it (built-ins included) if none existed.
        Save(all);
        return new ImportSummary(meta, added, updated, skipped);
    }

}
