/*
 * Sniffs a dropped CSV or XYZ table and returns a ready-to-open TOML draft, along with a title, a
 * target page and the detected kind. The file is sampled once to collect numeric rows and a
 * lower-cased header line. Keyword hints from the header and file name, plus the column count,
 * pick one of three branches in fixed order: terrain points, seismic record, then rainfall as the
 * fallback. A second path serializes a tool's input values to JSON and asks the native core,
 * through TryNativeToolExport, to turn them into a project draft. The remaining helpers format
 * numbers with the invariant culture and build point arrays and bounding boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace HydroStudio
{
    /// <summary>
    /// 🌧️ 免建案草稿箱 (The "Quick-Start" Ad-Hoc Scratchpad)
    /// 自動將外部 CSV/XYZ/振動歷時實測檔掛載為 TOML 通配符，大幅減少用戶手動輸入或編造虛擬降雨時程的操作摩擦。
    /// </summary>
    public static partial class ScratchpadManager
    {
        /// <summary>
        /// 嗅探 CSV/XYZ 表格型態，自動分辨「雨量歷線 / XYZ 高程點 / 地震歷時」，並產出黃金 TOML。
        /// </summary>
        public static string BuildTabularDropToml(string filePath, string scratchPadDir, out string title, out int targetPage, out TabularDropKind detectedKind)
        {
            // GetFullPath runs outside the try block, so an invalid path throws to the caller
            // instead of falling back.
            string safePath = Path.GetFullPath(filePath);
            string ext = Path.GetExtension(safePath).ToLowerInvariant();
            string baseName = Path.GetFileNameWithoutExtension(safePath);

            List<double[]> numericRows = new List<double[]>();
            string headerLower = "";
            // If reading fails, numericRows stays empty and headerLower stays blank, so
            // classification then depends only on the extension and the base name.
            try
            {
                // Take(80) is applied to raw lines before filtering, so blank and '#' lines still
                // count toward the 80-line sample.
                foreach (string raw in File.ReadLines(safePath).Take(80))
                {
                    string t = raw.Trim();
                    if (t.Length == 0 || t.StartsWith('#')) continue;
                    // Runs of separators collapse, so "1,5" yields the two fields 1 and 5, and
                    // "1.0,  2.0" also yields two.
                    string[] parts = t.Split(new[] { ',', '\t', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<double> row = new List<double>(parts.Length);
                    // A row is numeric only if every field parses as a finite invariant-culture
                    // double; "1e3" passes, while "NaN" parses but fails the IsFinite check.
                    bool allNum = parts.Length > 0;
                    foreach (string p in parts)
                    {
                        if (double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v))
                            row.Add(v);
                        else { allNum = false; break; }
                    }
                    // Only the first non-numeric line is kept as the header; later text lines are
                    // ignored.
                    if (allNum && row.Count > 0) numericRows.Add(row.ToArray());
                    else if (headerLower.Length == 0) headerLower = t.ToLowerInvariant();
                }
            }
            catch { /* 讀檔失敗時後續以副檔名與檔名退推 */ }

            // These are substring tests, so a header such as "summary" contains "mm" and counts as
            // a rainfall hint.
            bool nameRain = headerLower.Contains("rain") || headerLower.Contains("mm") || headerLower.Contains("雨")
                            || baseName.Contains("rain", StringComparison.OrdinalIgnoreCase) || baseName.Contains("雨");
            bool nameSeismic = headerLower.Contains("acc") || headerLower.Contains("gal") || headerLower.Contains("震")
                               || baseName.Contains("quake", StringComparison.OrdinalIgnoreCase)
                               || baseName.Contains("seismic", StringComparison.OrdinalIgnoreCase);

            // Takes the mean row width with banker's rounding, so widths 2 and 3 average 2.5 and
            // give 2. With no numeric rows, the default of 3 leads to terrain unless a keyword
            // matches.
            int numericCols = numericRows.Count > 0 ? (int)Math.Round(numericRows.Average(r => r.Length)) : 3;

            // 1) XYZ 高程測點 / 無區分欄位的三欄測點 → 地形 points_csv + 三角網 DEM
            if (ext == ".xyz" || (numericCols >= 3 && !nameRain && !nameSeismic))
            {
                // The .xyz extension always selects terrain, even when rain or seismic keywords
                // are present; other files need three or more columns and no keyword hint.
                detectedKind = TabularDropKind.TerrainPointsXyz;
                title = ScratchpadManagerText.PointsTitle(Path.GetFileName(safePath));
                targetPage = 2; // 🏔️ 地形 DEM 與 Flood2D
                // Non-xyz files are referenced in place; only .xyz input is rewritten as CSV.
                string csvRef = safePath;
                if (ext == ".xyz")
                {
                    Directory.CreateDirectory(scratchPadDir);
                    // The CSV is named after the base name, so dropping a file with the same name
                    // again overwrites the earlier copy.
                    csvRef = Path.Combine(scratchPadDir, baseName + ".csv");
                    List<string> lines = new List<string> { "x,y,z" };
                    // This pass reads the whole file, not the 80-line sample. It keeps the first
                    // three fields verbatim from rows whose first three fields parse.
                    foreach (string raw in File.ReadLines(safePath))
                    {
                        string t = raw.Trim();
                        if (t.Length == 0 || t.StartsWith('#')) continue;
                        string[] parts = t.Split(new[] { ',', '\t', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        {
                            lines.Add($"{parts[0]},{parts[1]},{parts[2]}");
                        }
                    }
                    File.WriteAllLines(csvRef, lines, Utf8NoBom);
                }
                // Doubled braces in the interpolated string emit literal TOML inline-table braces.
                return $"# ⚡ 免建案試作草稿：地形高程測點檔秒開\n" +
                       $"# 原始測點：{safePath}\n\n" +
                       $"[project]\nname = {TomlLiteralPath("試作：" + baseName)}\nnote = \"免建專案試作草稿（外部高程測點建構三角網 DEM、等高線與坡度分級）\"\n\n" +
                       $"[terrain]\npoints_csv = {TomlLiteralPath(csvRef)}\ncell_size_m = 5.0\ncontour_interval_m = 0.5\nslope_analysis = {{ cell_m = 5.0, scheme = \"swc\" }}";
            }

            // 2) 地震加速度歷時（雙欄、等步距時間軸）→ 滑面工具掛載 [newmark]
            if (nameSeismic || (!nameRain && numericCols == 2 && numericRows.Count >= 10
                                && (numericRows[1][0] - numericRows[0][0]) > 0
                                && (numericRows[1][0] - numericRows[0][0]) <= 0.1))
            {
                // Seismic is chosen by keyword, or by a keyword-free two-column file with 10 or
                // more rows whose first time step lies in (0, 0.1]. For example, times 0.00 and
                // 0.01 qualify, but 0 and 1 do not.
                detectedKind = TabularDropKind.SeismicRecord;
                title = ScratchpadManagerText.SeismicTitle(Path.GetFileName(safePath));
                targetPage = 3; // 🪨-⚖️ 滑動穩定分析
                // Slope geometry, soil and search grid are fixed values; only the project name and
                // record_csv come from the dropped file, referenced by its original path.
                return $"# ⚡ 免建案試作草稿：地震加速度歷時邊坡 Newmark 位移試算\n" +
                       $"# 原始歷時：{safePath}\n\n" +
                       $"[project]\nname = {TomlLiteralPath("試作：" + baseName)}\nnote = \"免建專案試作草稿（掛載實測地震歷時計算邊坡屈服加速度 ky 與 Newmark 永久位移）\"\n\n" +
                       $"[swc.rainfall]\nannual_rainfall_mm = 2500.0\n\n" +
                       $"[[swc.slopes]]\nname = \"地震歷時邊坡 S1\"\nstage = \"permanent\"\ncase = \"seismic\"\nmethod = \"bishop\"\nn_slices = 35\n" +
                       $"[swc.slopes.model]\nground = [[0.0, 10.0], [16.0, 10.0], [32.0, 20.0], [52.0, 20.0]]\nlayers = [\n" +
                       $"  {{ soil = {{ name = \"崩積土層\", gamma = 19.0, gamma_sat = 20.0, c = 12.0, phi_deg = 29.0 }} }},\n]\nkh = 0.16\n" +
                       $"[swc.slopes.search]\nxc_min = 4.0\nxc_max = 36.0\nnx = 19\nzc_min = 21.0\nzc_max = 45.0\nnz = 19\n" +
                       $"radius = {{ type = \"tangent\", z_min = 5.0, z_max = 12.0, n = 7 }}\nmin_depth_m = 0.8\n" +
                       $"[swc.slopes.newmark]\nrecord_csv = {TomlLiteralPath(safePath)}\nmw = 6.5";
            }

            // 3) 預設：一維降雨強度歷線 → Flood2D + 雨量統計
            detectedKind = TabularDropKind.RainfallHyetograph;
            // Rainfall is the fallback for anything not returned above, including single-column
            // files.
            title = ScratchpadManagerText.RainTitle(Path.GetFileName(safePath));
            targetPage = 1; // 🌧️ 水理計算與雨量
            double dtMin = 10.0;
            if (numericRows.Count >= 2 && numericRows[0].Length >= 2)
            {
                // 標準 SWC 萬用表格式：第一欄為 t (min)、第二欄為雨量 (mm)
                double diff = Math.Abs(numericRows[1][0] - numericRows[0][0]);
                // A first-column gap of 1 to 180 is read as minutes. A gap between 0.01 and 1 is
                // read as hours and converted, so 0.25 gives 15. Any other gap keeps 10 minutes.
                if (diff >= 1.0 && diff <= 180.0) dtMin = diff;
                else if (diff > 0.01 && diff < 1.0) dtMin = Math.Round(diff * 60.0, 2);
            }
            // Intensity comes from the second column, or from the only column; negatives are
            // clamped to 0 and at most 144 steps are kept.
            var series = numericRows
                .Select(r => r.Length >= 2 ? Math.Max(0.0, r[1]) : Math.Max(0.0, r[0]))
                .Take(144)
                .ToList();
            // The placeholder keeps rain_mm_hr from being emitted as an empty array.
            if (series.Count == 0) series.AddRange(new[] { 35.0, 80.0, 110.0, 45.0 });
            // Adds a quarter hour after the series, with a minimum of 0.5 h; 12 steps at 10 min
            // give 2 + 0.25 = 2.25 h.
            double durationHr = Math.Max(0.5, Math.Round(series.Count * dtMin / 60.0 + 0.25, 2));
            // "0.##" prints 80 as "80" and 35.5 as "35.5", with '.' as the decimal point under any
            // UI culture.
            string rainArray = "[" + string.Join(", ", series.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))) + "]";
            // In this verbatim string "" emits one quote, and FmtInv formats dtMin and durationHr
            // with the invariant culture.
            return FmtInv($@"# ⚡ 免建案試作草稿：外部雨量歷線試算
# 原始雨量檔：{safePath}

[project]
name = {TomlLiteralPath("試作：" + baseName)}
note = ""免建專案試作草稿（由 CSV 載入共 {series.Count} 筆降雨強度時階，Δt = {dtMin:0.##} min）""

[terrain]
points = [
  [250000.0, 2650000.0, 18.0],
  [250100.0, 2650000.0, 18.2],
  [250100.0, 2650080.0, 20.4],
  [250000.0, 2650080.0, 20.2],
]
cell_size_m = 5.0
contour_interval_m = 0.5

[flood2d]
site_polygon = [
  [250010.0, 2650010.0],
  [250090.0, 2650010.0],
  [250090.0, 2650070.0],
  [250010.0, 2650070.0],
]
pre = {{ cn = 72.0, manning_n = 0.038 }}
post = {{ cn = 90.0, manning_n = 0.018 }}
rain_mm_hr = {rainArray}
rain_dt_min = {dtMin:0.##}
start_hr = 0.0
duration_hr = {durationHr:0.##}");
        }

        /// <summary>
        /// 🧮 工具區智慧回寫（共用草稿產生器）：
        /// 依工具 ID 與當前輸入欄位（中文 key），產出對應物理建案範本 TOML。
        /// </summary>
        public static string BuildToolScratchpadToml(string toolId, Dictionary<string, object> values, out string title, out int targetPage)
        {
            // Discards the notExported list; exceptions from the overload still propagate.
            return BuildToolScratchpadToml(toolId, values, out title, out targetPage, out _);
        }

        /// <summary>
        /// The core exports the tool's inputs as a project draft; what it could not carry over is
        /// listed in notExported. A refusal from the core is thrown as ToolExportRefusedException.
        /// </summary>
        public static string BuildToolScratchpadToml(string toolId, Dictionary<string, object> values, out string title, out int targetPage, out IReadOnlyList<string> notExported)
        {
            title = ScratchpadManagerText.ToolPromotedTitle(toolId);
            targetPage = GetPreferredPageForTool(toolId);
            // A null dictionary is serialized as an empty JSON object.
            var result = TryNativeToolExport(toolId, System.Text.Json.JsonSerializer.Serialize(values ?? new Dictionary<string, object>()));
            // A core refusal carries its message. Any other missing TOML, such as a blank reply or
            // an unparseable or non-ok response, becomes InvalidOperationException with a message
            // chosen by UiI18n.Pick.
            if (result.Error != null) throw new ToolExportRefusedException(result.Error);
            if (result.Toml == null)
                throw new InvalidOperationException(UiI18n.Pick($"計算核心無法匯出工具「{toolId}」。", $"The calculation core cannot export the tool “{toolId}”.", $"計算コアはツール「{toolId}」を出力できません。"));
            notExported = result.Omitted;
            return result.Toml;
        }

        private static string FmtInv(FormattableString fs)
        {
            return fs.ToString(CultureInfo.InvariantCulture);
        }

        private static (double minX, double minY, double maxX, double maxY) ComputeBoundingBox(List<double[]> pts)
        {
            // With no points, a fixed default box is returned.
            if (pts.Count == 0) return (250000.0, 2650000.0, 250100.0, 2650080.0);
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in pts)
            {
                if (p.Length < 2) continue;
                if (p[0] < minX) minX = p[0];
                if (p[1] < minY) minY = p[1];
                if (p[0] > maxX) maxX = p[0];
                if (p[1] > maxY) maxY = p[1];
            }
            // A span under 5 is widened by 25 on each side, so x values 10 and 12 give a box from
            // -15 to 37.
            if (maxX - minX < 5.0) { minX -= 25.0; maxX += 25.0; }
            if (maxY - minY < 5.0) { minY -= 25.0; maxY += 25.0; }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Fewer than three vertices are replaced by the rectangle (x0,y0), (x1,y0), (x1,y1),
        /// (x0,y1); the first vertex is not repeated at the end.
        /// </summary>
        private static List<double[]> EnsureClosedRingOrDefault(List<double[]> poly, double x0, double y0, double x1, double y1)
        {
            if (poly.Count >= 3) return poly;
            return new List<double[]>
            {
                new double[] { x0, y0 },
                new double[] { x1, y0 },
                new double[] { x1, y1 },
                new double[] { x0, y1 }
            };
        }

        private static string FormatPoint2DArray(List<double[]> pts)
        {
            // Each point needs two or more elements; [1.234, 5] becomes "[1.23, 5.00]".
            return "[" + string.Join(", ", pts.Select(p => FmtInv($"[{p[0]:F2}, {p[1]:F2}]"))) + "]";
        }

        private static string FormatPoint3DArray(List<double[]> pts)
        {
            if (pts.Count == 0) return "[[250000.0, 2650000.0, 15.0], [250080.0, 2650000.0, 15.2], [250080.0, 2650060.0, 16.4], [250000.0, 2650060.0, 16.2]]";
            // A missing z is written as 15.00, and an empty list yields the fixed four-point
            // literal.
            return "[" + string.Join(", ", pts.Select(p => FmtInv($"[{p[0]:F2}, {p[1]:F2}, {(p.Length >= 3 ? p[2] : 15.0):F2}]"))) + "]";
        }

        internal static NativeToolExportResult TryNativeToolExport(string toolId, string inputJson)
        {
            try
            {
                string json = Native.ToolExport(toolId, inputJson);
                if (string.IsNullOrWhiteSpace(json))
                    return new NativeToolExportResult(null, Array.Empty<string>(), null);

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Success requires "ok" to be JSON true and a "toml" property to exist.
                bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == System.Text.Json.JsonValueKind.True;
                if (ok && root.TryGetProperty("toml", out var tomlEl))
                {
                    List<string> omitted = new List<string>();
                    // Only non-empty string items from "omitted" are kept; other items are
                    // skipped.
                    if (root.TryGetProperty("omitted", out var omEl) && omEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in omEl.EnumerateArray())
                        {
                            if (item.ValueKind != System.Text.Json.JsonValueKind.String)
                                continue;
                            string line = item.GetString() ?? "";
                            if (line.Length > 0)
                                omitted.Add(line);
                        }
                    }
                    return new NativeToolExportResult(tomlEl.GetString(), omitted, null);
                }
                // The core's message is passed on only when "error_localized" is true and "error"
                // is a non-empty string; otherwise the null result below is returned.
                if (!ok && root.TryGetProperty("error_localized", out var locEl) &&
                    locEl.ValueKind == System.Text.Json.JsonValueKind.True &&
                    root.TryGetProperty("error", out var msgEl))
                {
                    string? msg = msgEl.GetString();
                    if (!string.IsNullOrEmpty(msg))
                        return new NativeToolExportResult(null, Array.Empty<string>(), msg);
                }
            }
            catch (DllNotFoundException) { /* Managed-only fallback */ }
            catch (EntryPointNotFoundException) { }
            catch { /* Defensive */ }
            // Every exception ends here as well, so callers see neither TOML nor an error.
            return new NativeToolExportResult(null, Array.Empty<string>(), null);
        }

        /// <summary>工具最適合的作業視窗分頁（與編輯誘導、草稿回寫導航一致）。</summary>
        public static int GetPreferredPageForTool(string toolId)
        {
            // Pages 1 to 3 are the same page numbers the tabular-drop branches use; unknown tool
            // ids go to page 5.
            return toolId switch
            {
                "wall" or "bearing" or "rain_fs" or "slope_bishop" => 3, // 🪨-⚖️ 穩定
                "orifice_size" or "swc_detention" => 1, // 🌧️ 雨量與滯洪
                "inlet" => 2, // 🏔️ 地形
                _ => 5, // 🖨️ 審閱／總表
            };
        }
    }
}
