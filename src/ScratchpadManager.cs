/*
 * Creates, updates, finds and deletes scratch sessions: each session is a "pad_" folder under one
 * root directory, holding a scratch.toml model and a scratchpad.meta.json copy of its
 * ScratchpadSession. CreateSession picks a unique folder, writes the TOML and then the meta.
 * UpdateSessionToml rewrites both files and adds tracked external files. FindOrphanedSessions
 * rebuilds sessions from the folders on disk, and CleanupOrphanedSessions deletes them through
 * DeleteSessionDirectory, which refuses any path outside the root. The class also builds starter
 * TOML for the quick cards and for dropped raster files, and converts longitude and latitude to
 * planar X/Y.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HydroStudio;

public static partial class ScratchpadManager
{
    /// <summary>
    /// When set, this replaces the default root for every path check, session creation and cleanup
    /// below, because they all read ScratchpadRootDirectory.
    /// </summary>
    internal static string? RootOverride { get; set; }

    // UTF-8 without a byte-order mark, for the TOML, meta and point files the scratchpad writes.
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    // The extensions OpenDroppedFilesInScratchpad has a branch for.
    private static readonly string[] SupportedDropExtensions =
        { ".toml", ".tif", ".tiff", ".asc", ".shp", ".geojson", ".json", ".csv", ".xyz", ".dxf" };

    /// <summary>
    /// Computed on each read, so a change to RootOverride takes effect on the next call.
    /// </summary>
    public static string ScratchpadRootDirectory =>
        RootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DalleRen",
            "scratchpad");

    /// <summary>
    /// True for the root itself or anything beneath it, compared case-insensitively on full paths.
    /// </summary>
    public static bool IsScratchpadPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Trailing separators are trimmed on both sides, so "root\" and "root" compare equal.
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var scratch = Path.GetFullPath(ScratchpadRootDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator is appended before the prefix test so a sibling such as "scratchpad2"
            // does not count as inside "scratchpad".
            return full.StartsWith(scratch + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(full, scratch, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths; any such input is treated as not being a
            // scratchpad path.
            return false;
        }
    }

    /// <summary>
    /// The file must exist, and its extension must appear in SupportedDropExtensions.
    /// </summary>
    public static bool IsSupportedDropFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        // Lowercased first, so "DEM.TIF" matches ".tif". A name with no extension yields "" and is
        // rejected.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.IndexOf(SupportedDropExtensions, ext) >= 0;
    }

    /// <summary>
    /// Any IO failure here propagates to the caller, unlike in UpdateSessionToml and WriteMeta,
    /// which swallow IO errors.
    /// </summary>
    public static ScratchpadSession CreateSession(string? title, string tomlContent, string entrySource = "card", IEnumerable<string>? externalFiles = null)
    {
        // Creates the root on first use; the call does nothing if the root already exists.
        Directory.CreateDirectory(ScratchpadRootDirectory);

        // The stamp includes milliseconds, so folder names sort by creation time and rarely
        // collide.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        var padId = $"pad_{stamp}";
        var padDir = Path.Combine(ScratchpadRootDirectory, padId);
        var seq = 1;
        // If "pad_<stamp>" is taken, the loop tries "pad_<stamp>_1", then "pad_<stamp>_2", and so
        // on until it finds a free name.
        while (Directory.Exists(padDir))
        {
            padId = $"pad_{stamp}_{seq++}";
            padDir = Path.Combine(ScratchpadRootDirectory, padId);
        }
        Directory.CreateDirectory(padDir);

        var tomlPath = Path.Combine(padDir, "scratch.toml");
        var nowIso = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // External paths are stored as full paths, with case-insensitive duplicates dropped. Blank
        // or malformed entries are skipped without error.
        var tracked = new List<string>();
        if (externalFiles is not null)
        {
            foreach (var f in externalFiles)
            {
                if (string.IsNullOrWhiteSpace(f)) continue;
                try
                {
                    var fp = Path.GetFullPath(f);
                    if (!tracked.Any(x => string.Equals(x, fp, StringComparison.OrdinalIgnoreCase)))
                        tracked.Add(fp);
                }
                catch { }
            }
        }

        // Created and updated times start equal; UpdateSessionToml advances UpdatedAtIso later.
        var session = new ScratchpadSession
        {
            PadId = padId,
            PadDirectory = padDir,
            ScratchTomlPath = tomlPath,
            Title = string.IsNullOrWhiteSpace(title) ? ScratchpadManagerText.DefaultTitle : title.Trim(),
            EntrySource = entrySource,
            CreatedAtIso = nowIso,
            UpdatedAtIso = nowIso,
            TrackedExternalFiles = tracked
        };

        // The TOML is written before the meta. A folder that has the TOML but no meta is still
        // found by FindOrphanedSessions, which rebuilds the session.
        File.WriteAllText(tomlPath, tomlContent, Utf8NoBom);
        WriteMeta(session);
        return session;
    }

    /// <summary>
    /// A null session or an empty PadDirectory makes this a no-op. IO and access errors are
    /// swallowed, so the caller gets no signal that the write failed.
    /// </summary>
    public static void UpdateSessionToml(ScratchpadSession? session, string tomlContent, IEnumerable<string>? additionalExternalFiles = null)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.PadDirectory)) return;
        try
        {
            // Recreates the pad folder if it was removed while the session was open, so the write
            // below can succeed.
            Directory.CreateDirectory(session.PadDirectory);
            if (additionalExternalFiles is not null)
            {
                foreach (var f in additionalExternalFiles)
                {
                    if (string.IsNullOrWhiteSpace(f)) continue;
                    // New paths are deduplicated against the session's existing list in place,
                    // using the same case-insensitive rule as CreateSession.
                    var fp = Path.GetFullPath(f);
                    if (!session.TrackedExternalFiles.Any(x => string.Equals(x, fp, StringComparison.OrdinalIgnoreCase)))
                        session.TrackedExternalFiles.Add(fp);
                }
            }
            // The timestamp is set before the writes, so if a write fails the in-memory session
            // already carries the new time.
            session.UpdatedAtIso = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            File.WriteAllText(session.ScratchTomlPath, tomlContent, Utf8NoBom);
            WriteMeta(session);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Serializes the whole session object as indented JSON beside the TOML. If this fails, the pad
    /// simply has no meta, which FindOrphanedSessions tolerates.
    /// </summary>
    private static void WriteMeta(ScratchpadSession session)
    {
        try
        {
            var metaPath = Path.Combine(session.PadDirectory, "scratchpad.meta.json");
            var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(metaPath, json, Utf8NoBom);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Takes either a pad folder or a file inside it, and returns true only when a folder was
    /// actually deleted.
    /// </summary>
    public static bool DeleteSessionDirectory(string? padDirOrTomlPath)
    {
        if (string.IsNullOrWhiteSpace(padDirOrTomlPath)) return false;
        try
        {
            var padDir = Path.GetFullPath(padDirOrTomlPath);
            // A path that is an existing file, or that ends in ".toml" even if it does not exist,
            // is replaced by its parent folder.
            if (File.Exists(padDir) || padDir.EndsWith(".toml", StringComparison.OrdinalIgnoreCase))
                padDir = Path.GetDirectoryName(padDir) ?? "";
            if (string.IsNullOrWhiteSpace(padDir) || !Directory.Exists(padDir)) return false;

            var root = Path.GetFullPath(ScratchpadRootDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = padDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The root itself is never deleted, and neither is any folder outside it. Only proper
            // descendants of the root pass these two checks.
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return false;
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;

            // Resets every file's attributes first, because a recursive delete fails on read-only
            // files. A failure on a single file is ignored and left for the delete to report.
            foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
            {
                try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
            }
            Directory.Delete(full, recursive: true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns every pad folder that has a scratch.toml, except the excluded one (usually the open
    /// session), newest first.
    /// </summary>
    public static List<ScratchpadSession> FindOrphanedSessions(string? excludePadDir = null)
    {
        var list = new List<ScratchpadSession>();
        try
        {
            if (!Directory.Exists(ScratchpadRootDirectory)) return list;
            var exclude = string.IsNullOrWhiteSpace(excludePadDir)
                ? null
                : Path.GetFullPath(excludePadDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Only direct children named "pad_*" are scanned; nested folders and other names are
            // ignored.
            foreach (var padDir in Directory.EnumerateDirectories(ScratchpadRootDirectory, "pad_*"))
            {
                var full = Path.GetFullPath(padDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (exclude is not null && string.Equals(full, exclude, StringComparison.OrdinalIgnoreCase)) continue;
                var tomlPath = Path.Combine(full, "scratch.toml");
                // A folder without scratch.toml is skipped, so its meta alone never produces a
                // session.
                if (!File.Exists(tomlPath)) continue;

                var metaPath = Path.Combine(full, "scratchpad.meta.json");
                ScratchpadSession? session = null;
                if (File.Exists(metaPath))
                {
                    try
                    {
                        var json = File.ReadAllText(metaPath);
                        // Unreadable or invalid JSON, or JSON that deserializes to null, falls
                        // through to the rebuilt session below.
                        session = JsonSerializer.Deserialize<ScratchpadSession>(json);
                    }
                    catch { session = null; }
                }
                var fileInfo = new FileInfo(tomlPath);
                if (session is null)
                {
                    // Rebuilds a minimal session from the TOML file's creation and last-write
                    // times, and marks it "recovered".
                    session = new ScratchpadSession
                    {
                        PadId = Path.GetFileName(full),
                        Title = ScratchpadManagerText.UntitledTitle,
                        EntrySource = "recovered",
                        CreatedAtIso = fileInfo.CreationTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        UpdatedAtIso = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    };
                }
                // The paths are always taken from where the folder actually is now, overriding
                // whatever the meta recorded.
                session.PadDirectory = full;
                session.ScratchTomlPath = tomlPath;
                if (string.IsNullOrWhiteSpace(session.UpdatedAtIso))
                    session.UpdatedAtIso = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                list.Add(session);
            }

            // Sorts descending with an ordinal compare. This matches time order because
            // "yyyy-MM-dd HH:mm:ss" is fixed-width with the most significant field first; for
            // example, "...10:05:00" sorts above "...09:59:59".
            list.Sort((a, b) => string.CompareOrdinal(b.UpdatedAtIso, a.UpdatedAtIso));
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
        // If enumeration throws partway, the sessions gathered so far are returned unsorted.
        return list;
    }

    /// <summary>
    /// Deletes each found session's folder and counts only the deletions that succeeded. The
    /// excluded pad is never listed, so it survives.
    /// </summary>
    public static int CleanupOrphanedSessions(string? excludePadDir = null)
    {
        var removed = 0;
        foreach (var s in FindOrphanedSessions(excludePadDir))
        {
            if (DeleteSessionDirectory(s.PadDirectory)) removed++;
        }
        return removed;
    }

    /// <summary>
    /// Builds a new array on each access. The five cards appear in this order, each pairing a kind
    /// for BuildCardToml with its display texts.
    /// </summary>
    public static IReadOnlyList<(ScratchpadCardKind Kind, string Title, string Subtitle, string BadgeText)> QuickCards =>
        new[]
        {
            (
                ScratchpadCardKind.BlankTerrainFlood,
                ScratchpadManagerText.CardBlankTerrainTitle,
                ScratchpadManagerText.CardBlankTerrainSubtitle,
                ScratchpadManagerText.BadgeGisMap),
            (
                ScratchpadCardKind.SingleSlope,
                ScratchpadManagerText.CardSlopeTitle,
                ScratchpadManagerText.CardSlopeSubtitle,
                ScratchpadManagerText.BadgeSection2D),
            (
                ScratchpadCardKind.SingleRetainingWall,
                ScratchpadManagerText.CardWallTitle,
                ScratchpadManagerText.CardWallSubtitle,
                ScratchpadManagerText.BadgeSection2D),
            (
                ScratchpadCardKind.SingleCulvertPond,
                ScratchpadManagerText.CardCulvertPondTitle,
                ScratchpadManagerText.CardCulvertPondSubtitle,
                ScratchpadManagerText.BadgeHydrograph),
            (
                ScratchpadCardKind.DrainagePipeNetwork,
                ScratchpadManagerText.CardDrainageTitle,
                ScratchpadManagerText.CardDrainageSubtitle,
                ScratchpadManagerText.BadgeNetworkMap)
        };

    /// <summary>
    /// Returns starter TOML for the card, and through the out parameters a session title and a
    /// target page number. The pages are 2, 3, 3, 1 and 2 for the five cards in QuickCards order.
    /// </summary>
    public static string BuildCardToml(ScratchpadCardKind kind, out string title, out int targetPage)
    {
        switch (kind)
        {
            case ScratchpadCardKind.BlankTerrainFlood:
                title = ScratchpadManagerText.CardBlankTerrainSession;
                targetPage = 2;
                return """
# ⚡ 免建案試作草稿：① 空白地形與淹水畫布
# 提示：可直接將外部 .tif/.asc 數值地形或 .shp/.geojson 拖入視窗秒速替換，或按 Ctrl+S 打包另存為正式專案。

[project]
name = "試作：空白地形與淹水畫布"
note = "免建專案試作草稿（示範 100m×80m 微傾基地，可於平面地圖直接繪製範圍、建物、管線或拖入實測 DEM）"

[terrain]
points = [
  [250000.0, 2650000.0, 18.0],
  [250100.0, 2650000.0, 18.2],
  [250100.0, 2650080.0, 20.6],
  [250000.0, 2650080.0, 20.4],
  [250050.0, 2650040.0, 19.1],
]
cell_size_m = 5.0
contour_interval_m = 0.5
slope_analysis = { cell_m = 5.0, scheme = "swc" }

[flood2d]
site_polygon = [
  [250010.0, 2650010.0],
  [250090.0, 2650010.0],
  [250090.0, 2650070.0],
  [250010.0, 2650070.0],
]
pre = { cn = 72.0, manning_n = 0.040 }
post = { cn = 90.0, manning_n = 0.018 }
rain_mm_hr = [35.0, 75.0, 110.0, 55.0]
rain_dt_min = 10.0
start_hr = 0.0
duration_hr = 1.0
""";

            case ScratchpadCardKind.SingleSlope:
                title = ScratchpadManagerText.CardSlopeSession;
                targetPage = 3;
                return """
# ⚡ 免建案試作草稿：② 單一邊坡穩定與支撐試算
# 提示：可於右側參數面板即時調整土層 c / φ、地下水位或地震係數 kh，按 F5 立即更新臨界滑動圓弧！

[project]
name = "試作：單一邊坡穩定與支撐試算"
note = "免建專案試作草稿（水保技術規範第 73 條圓弧滑動安全係數檢核）"

[swc.rainfall]
annual_rainfall_mm = 2500.0

[[swc.slopes]]
name = "試作邊坡 S1（平時）"
stage = "permanent"
case = "normal"
method = "bishop"
n_slices = 35
[swc.slopes.model]
ground = [[0.0, 10.0], [16.0, 10.0], [32.0, 20.0], [52.0, 20.0]]
layers = [
  { soil = { name = "崩積土層", gamma = 19.0, gamma_sat = 20.2, c = 10.0, phi_deg = 28.0 }, bottom = [[0.0, 7.5], [26.0, 13.5], [52.0, 15.5]] },
  { soil = { name = "風化砂頁岩", gamma = 21.5, gamma_sat = 22.5, c = 28.0, phi_deg = 34.0 } },
]
water_table = [[0.0, 8.5], [24.0, 12.0], [52.0, 15.0]]
surcharges = [{ x_from = 33.0, x_to = 45.0, q_kpa = 10.0 }]
[swc.slopes.search]
xc_min = 4.0
xc_max = 36.0
nx = 21
zc_min = 21.0
zc_max = 46.0
nz = 21
radius = { type = "tangent", z_min = 5.0, z_max = 12.0, n = 8 }
min_depth_m = 0.8

[[swc.slopes]]
name = "試作邊坡 S1（地震 kh=0.15）"
stage = "permanent"
case = "seismic"
method = "bishop"
n_slices = 35
[swc.slopes.model]
ground = [[0.0, 10.0], [16.0, 10.0], [32.0, 20.0], [52.0, 20.0]]
layers = [
  { soil = { name = "崩積土層", gamma = 19.0, gamma_sat = 20.2, c = 10.0, phi_deg = 28.0 }, bottom = [[0.0, 7.5], [26.0, 13.5], [52.0, 15.5]] },
  { soil = { name = "風化砂頁岩", gamma = 21.5, gamma_sat = 22.5, c = 28.0, phi_deg = 34.0 } },
]
water_table = [[0.0, 8.5], [24.0, 12.0], [52.0, 15.0]]
surcharges = [{ x_from = 33.0, x_to = 45.0, q_kpa = 10.0 }]
kh = 0.15
[swc.slopes.search]
xc_min = 4.0
xc_max = 36.0
nx = 21
zc_min = 21.0
zc_max = 46.0
nz = 21
radius = { type = "tangent", z_min = 5.0, z_max = 12.0, n = 8 }
min_depth_m = 0.8
""";

            case ScratchpadCardKind.SingleRetainingWall:
                title = ScratchpadManagerText.CardWallSession;
                targetPage = 3;
                return """
# ⚡ 免建案試作草稿：③ 單一擋土牆穩定與配筋試算
# 提示：支援倒 T 型（inverted_t）、L 型（l_shape）與重力式（gravity），右側調整牆高或底版尺寸立即檢核滑動／傾覆／承載力與配筋！

[project]
name = "試作：單一擋土牆穩定與配筋試算"
note = "免建專案試作草稿（水保技術規範第 118～121 條暨混凝土結構設計規範配筋檢核）"

[swc.rainfall]
annual_rainfall_mm = 2500.0

[[swc.walls]]
name = "試作懸臂式擋土牆 W1"
backfill = { gamma = 18.5, phi_deg = 32.0, slope_deg = 0.0 }
pressure = { method = "rankine" }
surcharge_kpa = 10.0
base_friction = 0.55
bearing = { type = "meyerhof", soil = { c_kpa = 5.0, phi_deg = 32.0, gamma = 19.5, embed_depth_m = 1.0, gamma_above = 18.5 } }
seismic = { kh = 0.15, kv = 0.0, increment_height_ratio = 0.6 }
foundation = "soil"
passive = { depth_m = 1.0, gamma = 18.5, phi_deg = 30.0, reduction = 0.5 }
key_depth_m = 0.45
key_width_m = 0.40
key_x_m = 0.75
drainage = { weep_diameter_m = 0.10, spacing_h_m = 2.0, spacing_v_m = 1.0, base_course_m = 0.10, wall_length_m = 30.0, joint_spacing_m = 20.0 }
[swc.walls.section]
type = "inverted_t"
height_m = 4.5
stem_top_m = 0.30
stem_bottom_m = 0.45
base_thickness_m = 0.50
toe_m = 0.75
heel_m = 1.80
concrete_unit_weight = 24.5
surcharge_vertical = true
fc_kgf_cm2 = 280.0
fy_kgf_cm2 = 4200.0
stem_bar = "D19"
stem_spacing_cm = 15.0
""";

            case ScratchpadCardKind.SingleCulvertPond:
                title = ScratchpadManagerText.CardCulvertPondSession;
                targetPage = 1;
                return """
# ⚡ 免建案試作草稿：④ 單一涵洞／滯洪池水理試算
# 提示：同時包含箱涵進出口控制水理（HDS-5 / HY-8）與滯洪池孔口削峰水位演算，可切換「流量歷線」與「檢核」頁查看細節！

[project]
name = "試作：單一涵洞與滯洪池水理試算"
note = "免建專案試作草稿（涵洞水理＋滯洪池出水工削峰演算）"

[swc.rainfall]
annual_rainfall_mm = 2500.0

[[swc.culverts]]
name = "試作箱涵 C1"
barrel = { shape = "box", span_m = 1.8, rise_m = 1.5 }
barrels = 1
inlet = { chart = 8, scale = "1" }
method = "hy8_polynomial"
n = 0.015
length_m = 28.0
inlet_invert_elev = 101.20
outlet_invert_elev = 100.80
design_q_cms = 4.20
tailwater_depth_m = 0.65
allowable_hw_elev = 103.20
check_swc87 = true

[outflow]
area_ha = 2.5
peak_position = 0.5
subdivide = 5
size_orifice = "放流孔 O1"

[[outflow.horner]]
return_period = 2
a = 1180.0
b = 25.0
c = 0.64

[[outflow.horner]]
return_period = 5
a = 1420.0
b = 28.0
c = 0.63

[[outflow.horner]]
return_period = 10
a = 1620.0
b = 30.0
c = 0.62

[outflow.pre]
cn = 70.0
[outflow.pre.tc]
inflow = { type = "overland", length_m = 80.0, slope_pct = 3.0 }

[outflow.post]
cn = 89.0
[outflow.post.tc]
inflow = { type = "overland", length_m = 55.0, slope_pct = 2.5 }

[outflow.pond]
name = "試作滯洪池 P1"
bottom_elev = 100.0
top_elev = 102.6
initial_depth_m = 0.0
storage = { kind = "prism", length_m = 36.0, width_m = 22.0, side_slope = 0.5 }

[[outflow.pond.outlets]]
type = "orifice"
name = "放流孔 O1"
invert_elev = 100.0
shape = "circular"
diameter_m = 0.30
cd = 0.60
flap_gate = true

[[outflow.pond.outlets]]
type = "weir"
name = "緊急溢流堰 W1"
crest_elev = 102.1
length_m = 2.5
cw = 1.84
""";

            // The default branch serves DrainagePipeNetwork, and also any kind that has no case
            // above.
            default:
                title = ScratchpadManagerText.CardDrainageSession;
                targetPage = 2;
                return """
# ⚡ 免建案試作草稿：⑤ 排水溝／下水道管網草稿
# 提示：內含水保排水溝（含陡坡跌水）與雨水下水道管網二維耦合模型；計算後可於「流量歷線」播放 HGL 水力坡降線動畫！

[project]
name = "試作：排水溝與下水道管網草稿"
note = "免建專案試作草稿（明渠排水溝水理＋雨水下水道管網 HGL 耦合試算）"

[swc.rainfall]
annual_rainfall_mm = 2500.0

[[swc.ditches]]
name = "U1 截水明溝"
length_m = 95.0
section = { shape = "trapezoidal", bottom_width = 0.6, side_slope_left = 0.5, side_slope_right = 0.5 }
n = 0.015
slope = 0.015
ditch_depth_m = 0.70
lining = { type = "concrete" }
perennial = false
rational = { area_ha = 1.1, c = 0.90, tc_min = 10.0, return_period = 25 }

[[swc.ditches]]
name = "U2 陡坡跌水溝"
from = ["U1 截水明溝"]
length_m = 48.0
section = { shape = "rectangular", width = 0.8 }
n = 0.015
slope = 0.18
ditch_depth_m = 0.85
lining = { type = "concrete" }
drop_spacing_m = 12.0
drop_kind = "b"
rational = { area_ha = 0.4, c = 0.90, tc_min = 10.0, return_period = 25 }

[terrain]
points = [
  [250000.0, 2650000.0, 12.0],
  [250120.0, 2650000.0, 12.2],
  [250120.0, 2650080.0, 13.8],
  [250000.0, 2650080.0, 13.6],
]
cell_size_m = 5.0
contour_interval_m = 0.5

[flood2d]
site_polygon = [
  [250008.0, 2650008.0],
  [250112.0, 2650008.0],
  [250112.0, 2650072.0],
  [250008.0, 2650072.0],
]
pre = { cn = 74.0, manning_n = 0.035 }
post = { cn = 92.0, manning_n = 0.015 }
rain_mm_hr = [45.0, 90.0, 120.0, 60.0]
rain_dt_min = 10.0
start_hr = 0.0
duration_hr = 1.0

[flood2d.network]
nodes = [
  { id = "MH1", at = [250025.0, 2650060.0], kind = "junction", depth_m = 1.8 },
  { id = "MH2", at = [250060.0, 2650042.0], kind = "junction", depth_m = 2.0 },
  { id = "MH3", at = [250090.0, 2650028.0], kind = "junction", depth_m = 2.2 },
  { id = "OUT1", at = [250110.0, 2650012.0], kind = "outfall", depth_m = 2.4 },
]
links = [
  { id = "P1", from = "MH1", to = "MH2", shape = "circular", diameter_m = 0.60, n = 0.013 },
  { id = "P2", from = "MH2", to = "MH3", shape = "circular", diameter_m = 0.75, n = 0.013 },
  { id = "P3", from = "MH3", to = "OUT1", shape = "circular", diameter_m = 0.90, n = 0.013 },
]
""";
        }
    }

    /// <summary>
    /// Prefers a TOML literal string, where backslashes need no escaping: C:\a\b becomes 'C:\a\b'.
    /// Literal strings cannot hold a single quote or a line break, so those paths become basic
    /// strings with backslashes and double quotes escaped: C:\O'Neil becomes "C:\\O'Neil".
    /// </summary>
    public static string TomlLiteralPath(string fullPath)
    {
        if (fullPath.Contains('\'') || fullPath.Contains('\r') || fullPath.Contains('\n'))
        {
            var escaped = fullPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return "\"" + escaped + "\"";
        }
        return "'" + fullPath + "'";
    }

    /// <summary>
    /// Builds TOML that points the terrain section at the dropped file by its absolute path,
    /// without copying the file.
    /// </summary>
    public static string BuildRasterDropToml(string filePath, out string title, out int targetPage)
    {
        var fullPath = Path.GetFullPath(filePath);
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(fullPath);
        // Only ".asc" maps to dem_asc; ".tif", ".tiff" and any other extension map to dem_tif.
        var kind = ext switch
        {
            ".asc" => "dem_asc",
            _ => "dem_tif"
        };

        title = ScratchpadManagerText.RasterTitle(Path.GetFileName(fullPath));
        targetPage = 2;

        // The $$ raw string makes {{...}} the interpolation holes, so the single braces of the
        // TOML inline table stay literal text.
        return $$"""
# ⚡ 免建案試作草稿：外部數值地形直接掛載（零複製秒開）
# 原始圖資：{{fullPath}}
# 提示：按下 Ctrl+S 或上方「另存為正式專案…」時，將自動把外部地形檔整包複製收攏至新專案資料夾並改為相對路徑！

[project]
name = {{TomlLiteralPath("試作：" + stem)}}
note = "免建專案試作草稿（外部 DEM 零複製直接掛載，支援等高線、坡度分級與地圖地形剖面量測）"

[terrain]
{{kind}} = {{TomlLiteralPath(fullPath)}}
contour_interval_m = 1.0
slope_analysis = { cell_m = 10.0, scheme = "swc" }
""";
    }

    /// <summary>TWD97/TM2（EPSG:3826）之 WGS84 經緯度轉換。</summary>
    public static (double X, double Y) Wgs84ToTwd97Tm2(double lonDeg, double latDeg)
    {
        // The inputs are degrees and are converted to radians, and the angle differences are
        // measured from lon0. The series below is a transverse Mercator forward projection.
        const double a = 6378137.0;
        var esq = 0.006694380022900787;
        var eps = esq / (1 - esq);
        var lat = latDeg * Math.PI / 180.0;
        var lon = lonDeg * Math.PI / 180.0;
        const double lon0 = 121.0 * Math.PI / 180.0;
        const double k0 = 0.9999;
        const double easting = 250000.0;
        // n is the radius of curvature for the latitude, t is tan² of the latitude, and c scales
        // cos² of the latitude by eps.
        var n = a / Math.Sqrt(1 - esq * Math.Sin(lat) * Math.Sin(lat));
        var t = Math.Tan(lat) * Math.Tan(lat);
        var c = eps * Math.Cos(lat) * Math.Cos(lat);
        var aa = Math.Cos(lat) * (lon - lon0);
        // m is the meridian arc length from the equator to the latitude, from the usual series in
        // sin(2φ), sin(4φ) and sin(6φ).
        var m = a * ((1 - esq / 4 - 3 * esq * esq / 64 - 5 * esq * esq * esq / 256) * lat
                     - (3 * esq / 8 + 3 * esq * esq / 32 + 45 * esq * esq * esq / 1024) * Math.Sin(2 * lat)
                     + (15 * esq * esq / 256 + 45 * esq * esq * esq / 1024) * Math.Sin(4 * lat)
                     - (35 * esq * esq * esq / 3072) * Math.Sin(6 * lat));
        // X adds the fixed easting offset to the scaled series in aa, which grows with the
        // longitude difference from lon0; a point on lon0 gets X equal to the easting offset.
        var x = easting + k0 * n * (aa + (1 - t + c) * aa * aa * aa / 6 +
                (5 - 18 * t + t * t + 72 * c - 58 * eps) * aa * aa * aa * aa * aa / 120);
        // Y has no northing offset added; it is the scaled arc length plus the series terms.
        var y = k0 * (m + n * Math.Tan(lat) * (aa * aa / 2 + (5 - t + 9 * c + 4 * c * c) * aa * aa * aa * aa / 24 +
                (61 - 58 * t + t * t + 600 * c - 330 * eps) * aa * aa * aa * aa * aa * aa / 720));
        // Both coordinates are rounded to three decimals, which is millimetres for these metre
        // outputs.
        return (Math.Round(x, 3), Math.Round(y, 3));
    }

    /// <summary>
    /// Treats x as longitude and y as latitude in degrees: true only when longitude is from 117 to
    /// 125 and latitude is from 20 to 27.5, bounds included.
    /// </summary>
    private static bool LooksLikeWgs84Taiwan(double x, double y)
        => x >= 117 && x <= 125 && y >= 20 && y <= 27.5;
}
