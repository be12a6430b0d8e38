/*
 * Handles edits made by dragging on the section canvas, and refreshes the section view and summary
 * text when the selection box changes. Each canvas handler finds the slope or wall being edited
 * and locates the target parameters in _allParams by their dotted path. It writes the new values
 * inside one BatchEdit undo scope while _inCanvasSectionEdit is raised, then reloads the draft
 * drawing where needed and posts a status message. ResolveSlopeLineTable gates vertex edits:
 * outside draft mode it rejects a table whose points no longer match the result section.
 * OnSlopeChanged maps the selected index to gabion, MSE, dam, wall or slope results, loads that
 * drawing and colours the verdict.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        // 取編輯中邊坡的剖面線表格（地表／水位／層底）。
        // 非 draft 時表格須與結果剖面逐點一致，對不上就回 null 並標記 wallModified。
        ParamItem? ResolveSlopeLineTable(int slopeIdx, string kind, int layer, out bool wallModified)
        {
            // Reset first so that every early return, including the no-table case, reports that no
            // wall adjustment was seen.
            wallModified = false;
            // For layer bottoms, only tables with at least two rows count, ordered by the numeric
            // layer segment (index 5 of the split path). For example, layers 3 and 1 both qualify
            // and layer is 1: the order is 1, 3, so layer 3 is picked.
            string? path = kind switch
            {
                "ground" => $"swc.slopes.{slopeIdx}.model.ground",
                "water" => $"swc.slopes.{slopeIdx}.model.water_table",
                _ => _allParams.Where(p => p.Kind == ParamKind.Table
                        && Regex.IsMatch(p.Path, $@"^swc\.slopes\.{slopeIdx}\.model\.layers\.\d+\.bottom$")
                        && p.Rows.Count >= 2)
                    .OrderBy(p => int.Parse(p.Path.Split('.')[5]))
                    .Skip(layer).FirstOrDefault()?.Path,
            };
            // The path must also name a Table-kind parameter; a match of any other kind yields
            // null without setting wallModified.
            var table = path == null ? null : _allParams.FirstOrDefault(p => p.Path == path && p.Kind == ParamKind.Table);
            if (table is null) return null;
            // 非 draft：表格須與結果剖面逐點一致，否則視為被擋土牆調整過。
            if (!Section.IsDraft && slopeIdx >= 0 && slopeIdx < _slopes.Count)
            {
                // For layers, element 1 of the layer-th entry in layer_bottoms is taken as the
                // point array.
                var section = _slopes[slopeIdx].GetProperty("section");
                JsonElement? arr = kind switch
                {
                    "ground" => section.GetProperty("ground"),
                    "water" => section.GetProperty("water_table"),
                    _ => section.GetProperty("layer_bottoms")[layer][1],
                };
                // A missing array or a point count different from the table's row count means the
                // result line was reshaped, so the table is not offered for editing.
                if (arr is not { ValueKind: JsonValueKind.Array } a || a.GetArrayLength() != table.Rows.Count)
                { wallModified = true; return null; }
                // The comparison uses the table's OriginalTable JSON, not its current rows. If
                // that text does not parse to an array, the point check is skipped and the table
                // is returned.
                var rows = JsonNode.Parse(table.OriginalTable) as JsonArray;
                if (rows != null)
                {
                    if (rows.Count != a.GetArrayLength()) { wallModified = true; return null; }
                    for (int k = 0; k < rows.Count; k++)
                    {
                        // Each row must be a pair whose x and z both lie within 1e-6 of the result
                        // point; a single mismatch rejects the whole table.
                        if (rows[k] is JsonArray r && r.Count >= 2
                            && Math.Abs(a[k][0].GetDouble() - r[0].GetValue<double>()) <= 1e-6
                            && Math.Abs(a[k][1].GetDouble() - r[1].GetValue<double>()) <= 1e-6)
                            continue;
                        wallModified = true; return null;
                    }
                }
            }
            // Reached directly in draft mode or when slopeIdx is outside _slopes, since then no
            // result section exists to compare against.
            return table;
        }

        internal void OnSectionVertexMoved(string kind, int layer, int idx, Point w)
        {
            int i = CurrentEditingSlopeIndex();
            if (i < 0) return;
            var tb = ResolveSlopeLineTable(i, kind, layer, out var wallMod);
            // An out-of-range vertex index is ignored silently; the warning is shown only when the
            // table was rejected for not matching the result section.
            if (tb is null || idx < 0 || idx >= tb.Rows.Count)
            {
                if (wallMod) SetStatus(MwResultText.VertexNotInTable, Theme.Warning);
                return;
            }
            string lineName = MwResultText.SectionLine(kind);
            // The flag is raised only around the parameter write and cleared in finally, so an
            // exception from MoveRow cannot leave it set.
            _inCanvasSectionEdit = true;
            try
            {
                // Undo and status texts number vertices from 1, so idx 0 is shown as vertex 1.
                using (BatchEdit(MwResultText.UndoSectionMove(lineName, idx + 1)))
                    tb.MoveRow(idx, w.X, w.Y);
            }
            finally { _inCanvasSectionEdit = false; }
            // A move keeps the vertex count, so the section is rebuilt only in draft mode; insert
            // and delete always rebuild.
            if (Section.IsDraft)
                LoadSlopeDraftIntoSection(i, true);
            SetStatus(MwResultText.SectionMoved(lineName, idx + 1, w.X, w.Y), Theme.Success);
        }

        void OnSectionVertexInserted(string kind, int layer, int idx, Point w)
        {
            int i = CurrentEditingSlopeIndex();
            if (i < 0) return;
            var tb = ResolveSlopeLineTable(i, kind, layer, out var wallMod);
            // Unlike move and delete, the index is not range-checked here; it is passed straight
            // to InsertRow.
            if (tb is null)
            { if (wallMod) SetStatus(MwResultText.LineAdjustedByWall, Theme.Warning); return; }
            string lineName = MwResultText.SectionLine(kind);
            _inCanvasSectionEdit = true;
            try
            {
                using (BatchEdit(MwResultText.UndoSectionInsert(lineName, idx + 1)))
                    tb.InsertRow(idx, w.X, w.Y);
            }
            finally { _inCanvasSectionEdit = false; }
            // 插入改變頂點數，剖面須重算/重建（而不是只移動既有圖元）。
            LoadSlopeDraftIntoSection(i, true);
            SetStatus(MwResultText.SectionInserted(lineName, idx + 1, w.X, w.Y), Theme.Success);
        }

        void OnSectionVertexDeleted(string kind, int layer, int idx)
        {
            int i = CurrentEditingSlopeIndex();
            if (i < 0) return;
            var tb = ResolveSlopeLineTable(i, kind, layer, out var wallMod);
            // Deletion is refused when two or fewer rows remain, so a line always keeps at least
            // two vertices, matching the two-row minimum used to find layer tables.
            if (tb is null || idx < 0 || idx >= tb.Rows.Count || tb.Rows.Count <= 2)
            { if (wallMod) SetStatus(MwResultText.LineAdjustedByWall, Theme.Warning); return; }
            string lineName = MwResultText.SectionLine(kind);
            _inCanvasSectionEdit = true;
            try
            {
                using (BatchEdit(MwResultText.UndoSectionDelete(lineName, idx + 1)))
                    tb.RemoveRow(tb.Rows[idx]);
            }
            finally { _inCanvasSectionEdit = false; }
            LoadSlopeDraftIntoSection(i, true);
            SetStatus(MwResultText.SectionDeleted(lineName, idx + 1), Theme.Success);
        }

        internal void OnSectionSearchRectChanged(Rect r)
        {
            int i = CurrentEditingSlopeIndex();
            if (i < 0) return;
            _inCanvasSectionEdit = true;
            try
            {
                using (BatchEdit(MwResultText.UndoSearchRect))
                {
                    // Writes one search bound, skipping it silently if that number parameter does
                    // not exist.
                    var setR = (string leaf, double v) =>
                    { var x = _allParams.FirstOrDefault(p => p.Path == $"swc.slopes.{i}.search.{leaf}" && p.Kind == ParamKind.Number); if (x != null) x.Number = v; };
                    // The rectangle maps to x from X to Right and z from Y to Bottom. For example,
                    // Rect(10, 5, 20, 8) gives xc 10..30 and zc 5..13.
                    setR("xc_min", r.X); setR("xc_max", r.Right); setR("zc_min", r.Y); setR("zc_max", r.Bottom);
                }
            }
            finally { _inCanvasSectionEdit = false; }
            // The canvas is told the same rectangle after the batch, so the drawn rectangle
            // matches the stored bounds.
            Section.SetSearchRect(r);
            SetStatus(MwResultText.SearchRectUpdated(r.X, r.Right, r.Y, r.Bottom), Theme.Success);
        }

        internal void OnSectionSupportEndpointMoved(int supIdx, bool isHead, Point w)
        {
            int slopeIdx = CurrentEditingSlopeIndex();
            if (slopeIdx < 0) return;
            // Collects the distinct support numbers that appear in parameter paths, sorted
            // ascending. supIdx is a position in this list, so gaps are allowed: with supports 0,
            // 2 and 5, supIdx 1 maps to support 2.
            var realIdxs = _allParams
                .Select(p => System.Text.RegularExpressions.Regex.Match(p.Path, $@"^swc\.slopes\.{slopeIdx}\.model\.supports\.(\d+)\."))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(k => k).ToList();
            if (supIdx < 0 || supIdx >= realIdxs.Count) return;
            int realIdx = realIdxs[supIdx];
            string endKey = isHead ? "head" : "end";
            // Element 0 of the head or end array is x and element 1 is z; both must exist as
            // numbers or nothing is written.
            var xP = _allParams.FirstOrDefault(p => p.Path == $"swc.slopes.{slopeIdx}.model.supports.{realIdx}.{endKey}.0" && p.Kind == ParamKind.Number);
            var zP = _allParams.FirstOrDefault(p => p.Path == $"swc.slopes.{slopeIdx}.model.supports.{realIdx}.{endKey}.1" && p.Kind == ParamKind.Number);
            if (xP is null || zP is null) return;
            _inCanvasSectionEdit = true;
            try
            {
                // Coordinates are stored rounded to two decimals (12.3456 becomes 12.35), while
                // the status message shows the unrounded pointer position.
                using (BatchEdit(MwResultText.UndoSupportMove(realIdx + 1, MwResultText.SupportEnd(isHead))))
                { xP.Number = Math.Round(w.X, 2); zP.Number = Math.Round(w.Y, 2); }
            }
            finally { _inCanvasSectionEdit = false; }
            SetStatus(MwResultText.SupportMoved(realIdx + 1, MwResultText.SupportEnd(isHead), w.X, w.Y), Theme.Success);
        }

        // 牆體剖面尺寸拖曳：寫回對應牆體的斷面參數。
        internal void OnSectionWallDim(string key, double value)
        {
            // The wall index comes from a selected element path of the form swc.walls.N. Failing
            // that, it comes from the fourth item of the wall case at the selection index, counted
            // past the slopes.
            int wallIdx = -1;
            var sp = SectionElementPath();
            if (sp != null && System.Text.RegularExpressions.Regex.Match(sp, @"^swc\.walls\.(\d+)$") is { Success: true } m)
                wallIdx = int.Parse(m.Groups[1].Value);
            else if (SlopeBox.SelectedIndex - _slopes.Count is var i && i >= 0 && i < _wallCases.Count)
                wallIdx = _wallCases[i].Item4;
            if (wallIdx < 0) return;
            var p = _allParams.FirstOrDefault(x => x.Path == $"swc.walls.{wallIdx}.section.{key}" && x.Kind == ParamKind.Number);
            // A dimension with no matching number parameter cannot be edited, so a warning is
            // shown instead.
            if (p is null) { SetStatus(MwResultText.WallNotParametric, Theme.Warning); return; }
            _inCanvasSectionEdit = true;
            try
            {
                using (BatchEdit(MwResultText.UndoWallDim(key)))
                    p.Number = value;
            }
            finally { _inCanvasSectionEdit = false; }
            // The wall drawing is rebuilt from the draft only in wall draft mode or when no
            // results are loaded.
            if (Section.WallDraftMode || !_results.HasValue)
                LoadWallDraftIntoSection(wallIdx, true);
            SetStatus(MwResultText.WallDimSet(p.DisplayLabel, value), Theme.Success);
        }

        void OnSectionClicked()
        {
            var p = SectionElementPath();
            // Selects only when at least one parameter lives under the element path, so a path
            // with no children does nothing.
            if (p == null || !_allParams.Any(x => x.Path.StartsWith(p + "."))) return;
            SelectPrefix(p, ElementLabel(p, (SlopeBox.SelectedItem as string) ?? p), null, "剖面選取");
        }

        void OnSectionReset(object sender, RoutedEventArgs e) => Section.ResetView();

        void OnSlopeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Formats a numeric property with the given format string, or shows a dash when it is
            // missing or not a number.
            static string F(JsonElement el, string k, string en) => el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString(en) : "—";
            int i = SlopeBox.SelectedIndex;
            // Without results, the selection index refers to the draft entry list rather than to
            // result cases.
            if (!_results.HasValue)
            {
                // draft 模式：選項對應 draft 切換紀錄。
                if (i >= 0 && i < _draftEntries.Count)
                    LoadDraftSectionEntry(_draftEntries[i], false);
                return;
            }
            // When ShowNewSection handles the index, nothing else is loaded.
            if (ProfileToSlopeButton != null && ShowNewSection(i)) return;
            // Gabion and MSE ranges are tested before dams, walls and slopes, so their offsets
            // take precedence over the index arithmetic below.
            if (i >= OffGabion && i - OffGabion < _gabionCases.Count)
            {
                var (gName, gCase, geo, gc, _) = _gabionCases[i - OffGabion];
                Section.LoadGabion(NewFeaturesText.GabionTitle(gName, gCase), geo, gc);
                // ng counts failed checks; the summary turns green only when it is zero.
                int ng = gc.GetProperty("checks").EnumerateArray().Count(k => !k.GetProperty("pass").GetBoolean());
                var gBase = gc.GetProperty("base");
                SlopeInfo.Text = NewFeaturesText.GabionInfo(F(gBase, "fs_sliding", "0.00"), F(gBase.GetProperty("analysis"), "fs_overturning", "0.00"), gc.GetProperty("interfaces").GetArrayLength(), ng);
                SlopeInfo.Foreground = ng == 0 ? Theme.Success : Theme.Danger;
                return;
            }
            if (i >= OffMse && i - OffMse < _mseWalls.Count)
            {
                var (mName, design, _) = _mseWalls[i - OffMse];
                Section.LoadMse(NewFeaturesText.MseTitle(mName), design, D(design.GetProperty("embed_m")));
                // Checks flagged advisory are left out of the failure count even when they do not
                // pass.
                int ng = design.GetProperty("checks").EnumerateArray().Count(k => !k.GetProperty("pass").GetBoolean() && !(k.TryGetProperty("advisory", out var adv) && adv.GetBoolean()));
                SlopeInfo.Text = NewFeaturesText.MseInfo(design.GetProperty("levels").GetArrayLength(), F(design, "ka_r", "0.000"), F(design, "kab", "0.000"), ng);
                SlopeInfo.Foreground = ng == 0 ? Theme.Success : Theme.Danger;
                return;
            }
            // Dam cases follow the slopes and wall cases in the list, hence the subtraction of
            // both counts.
            int dIdx = i - _slopes.Count - _wallCases.Count;
            if (dIdx >= 0 && dIdx < _damCases.Count)
            {
                var (caseName, ctrl, d, g) = _damCases[dIdx];
                Section.LoadDam(MwResultText.DamSectionTitle(caseName, ctrl, caseName.Contains("壩")), d, g);
                bool mid = g.GetProperty("middle_third_ok").GetBoolean();
                SlopeInfo.Text = MwResultText.DamInfo(F(g, "fs_sliding", "0.00"), F(d, "sliding_fs_required", "0.0#"), F(g, "fs_overturning", "0.00"), F(d, "overturning_fs_required", "0.0#"), mid, F(g, "sigma_max", "0.00"));
                // The verdict requires the middle-third check. Sliding FS fails it only when both
                // FS and the required value are present and FS is below the requirement;
                // overturning is shown but does not affect the colour.
                bool ok = mid && (!g.TryGetProperty("fs_sliding", out var fs) || fs.ValueKind != JsonValueKind.Number || !d.TryGetProperty("sliding_fs_required", out var rq) || fs.GetDouble() >= rq.GetDouble());
                SlopeInfo.Foreground = ok ? Theme.Success : Theme.Danger;
                return;
            }
            if (i >= _slopes.Count && i - _slopes.Count < _wallCases.Count)
            {
                var (caseName, ctrl, wg, wallIdx) = _wallCases[i - _slopes.Count];
                // No design is used when wallIdx lies past the end of _wallDesigns.
                var wDesign = wallIdx < _wallDesigns.Count ? (JsonElement?)_wallDesigns[wallIdx] : null;
                List<(Point[], bool, string)> bodies;
                // Body polygons come from the design geometry when available; otherwise from the
                // working JSON at swc.walls.N.bodies, where a missing unit weight counts as 0;
                // otherwise the list is empty.
                if (wDesign is { } wDv && wDv.TryGetProperty("geometry", out var wgeo) && wgeo.TryGetProperty("bodies", out var wbs))
                    bodies = wbs.EnumerateArray()
                        .Select(b => (b.GetProperty("polygon").EnumerateArray().Select(p => new Point(p[0].GetDouble(), p[1].GetDouble())).ToArray(),
                            IsRcMat(b.GetProperty("name").GetString() ?? "", b.GetProperty("unit_weight").GetDouble()), b.GetProperty("name").GetString() ?? ""))
                        .ToList();
                else
                    bodies = NodeAt(WorkingJson(), $"swc.walls.{wallIdx}.bodies") is JsonArray wbArr
                        ? wbArr.OfType<JsonObject>().Select(b =>
                            (((b["polygon"] as JsonArray)?.OfType<JsonArray>()
                                .Select(p => new Point(p[0]!.GetValue<double>(), p[1]!.GetValue<double>()))
                                .ToArray() ?? System.Array.Empty<Point>()),
                             IsRcMat(b["name"]?.GetValue<string>() ?? "",
                                 (b["unit_weight"] as JsonValue) is { } uw && uw.TryGetValue<double>(out var uwv) ? uwv : 0),
                             b["name"]?.GetValue<string>() ?? "")).ToList()
                        : new List<(Point[], bool, string)>();
                // Appends the geometry kind after a separator dot when the design names one;
                // otherwise no suffix.
                var kindSuffix = wDesign is { } wd && wd.TryGetProperty("geometry", out var g3) && g3.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                    ? "・" + k.GetString() : "";
                Section.LoadWall(MwResultText.WallTitle(caseName, kindSuffix, ctrl), bodies, wg);
                // The stability checks start the verdict, which the RC and global-stability
                // results below can only turn from pass to fail.
                bool wallOk = wg.GetProperty("checks").EnumerateArray().All(k => k.GetProperty("pass").GetBoolean());
                var rcLine = "";
                if (wDesign is { } wd5 && wd5.TryGetProperty("rc", out var rc) && rc.ValueKind == JsonValueKind.Object)
                {
                    var rcMembers = rc.GetProperty("members").EnumerateArray().Select(m2 => MwResultText.RcMember(
                        m2.GetProperty("member").GetString(), m2.GetProperty("bar").GetString(), m2.GetProperty("checks").EnumerateArray().All(c => c.GetProperty("pass").GetBoolean()))).ToList();
                    // RC passes only if every check of every member and every section-level RC
                    // check passes.
                    bool rcOk = rc.GetProperty("members").EnumerateArray().All(m => m.GetProperty("checks").EnumerateArray().All(c => c.GetProperty("pass").GetBoolean())) && rc.GetProperty("checks").EnumerateArray().All(c => c.GetProperty("pass").GetBoolean());
                    rcLine = MwResultText.RcSummary(rcMembers, rcOk);
                    wallOk &= rcOk;
                }
                // Kept as the text when the design has no non-empty global array.
                var wallGlobal = MwResultText.WallGlobalNotEmbedded;
                if (wDesign is { } wd6 && wd6.TryGetProperty("global", out var gl) && gl.ValueKind == JsonValueKind.Array && gl.GetArrayLength() > 0)
                {
                    var gArr = gl.EnumerateArray().ToList();
                    // Each entry reads as slope name, FS to three decimals or a dash, ">" if
                    // passing else "≤", and the requirement to one decimal, e.g. "S1 FS 1.523 >
                    // 1.5".
                    wallGlobal = MwResultText.WallGlobal(gArr.Select(x => $"{x.GetProperty("slope").GetString()} FS {(x.GetProperty("fs").ValueKind == JsonValueKind.Number ? D(x.GetProperty("fs")).ToString("0.000") : "—")} {(x.GetProperty("pass").GetBoolean() ? ">" : "≤")} {D(x.GetProperty("required")):0.0}").ToList());
                    wallOk &= gArr.All(x => x.GetProperty("pass").GetBoolean());
                }
                // The text's pass flag covers only the stability checks, while the colour below
                // also reflects RC and global results.
                SlopeInfo.Text = MwResultText.WallInfo(D(wg.GetProperty("fs_sliding")), D(wg.GetProperty("fs_overturning")), wg.GetProperty("checks").EnumerateArray().All(k => k.GetProperty("pass").GetBoolean()), rcLine, wallGlobal);
                SlopeInfo.Foreground = wallOk ? Theme.Success : Theme.Danger;
                return;
            }
            // Any remaining valid index is a slope; anything else leaves the view unchanged.
            if (i < 0 || i >= _slopes.Count) return;
            JsonElement s = _slopes[i];
            Section.Load(s);
            // The search rectangle is read from the slope's parameters, not from the result.
            Section.SetSearchRect(ReadSlopeSearchRect(i));
            var gov = s.GetProperty("governing");
            bool pass = s.GetProperty("pass").GetBoolean();
            SlopeInfo.Text = MwResultText.SlopeInfo(gov.GetProperty("kind").GetString(), gov.GetProperty("method").GetString(), D(gov.GetProperty("fs")), D(s.GetProperty("min_fs")), pass);
            // The jurisdiction text replaces the base summary entirely; later sections are
            // appended to it.
            if (s.TryGetProperty("jurisdiction", out var jur) && jur.ValueKind == JsonValueKind.Object)
            {
                // 依管轄規範改寫 FS 對照說明
                SlopeInfo.Text = SlopeJurisdictionText(gov, jur, pass);
            }
            // 入滲：淺層 FS 不足也判為不通過
            if (s.TryGetProperty("infiltration", out var infil) && infil.ValueKind == JsonValueKind.Object)
            {
                // Adds the infiltration depth line, then the surficial FS line when that FS is a
                // number.
                SlopeInfo.Text += MwResultText.Infiltration(
                    D(infil.GetProperty("depth_m")), infil.GetProperty("raised").GetBoolean());
                if (infil.GetProperty("surficial_fs").ValueKind == JsonValueKind.Number)
                {
                    double sfs = D(infil.GetProperty("surficial_fs")), srq = D(infil.GetProperty("required"));
                    SlopeInfo.Text += MwResultText.SurficialFs(sfs, srq);
                    // A surficial FS below the requirement fails the slope, e.g. 1.1 against 1.2.
                    pass &= sfs >= srq;
                }
            }
            // 共構擋土牆：整體滑動 FS 不足 → 不合規
            if (s.TryGetProperty("wall_global", out var wgArr) && wgArr.ValueKind == JsonValueKind.Array && wgArr.GetArrayLength() > 0)
            {
                // Each wall entry uses the same format as the wall summary, keyed by wall name
                // instead of slope name.
                var wJ = wgArr.EnumerateArray().ToList();
                SlopeInfo.Text += MwResultText.SlopeWallGlobal(wJ.Select(x => $"{x.GetProperty("wall").GetString()} FS {(x.GetProperty("fs").ValueKind == JsonValueKind.Number ? D(x.GetProperty("fs")).ToString("0.000") : "—")} {(x.GetProperty("pass").GetBoolean() ? ">" : "≤")} {D(x.GetProperty("required")):0.0}").ToList());
                pass &= wJ.All(x => x.GetProperty("pass").GetBoolean());
            }
            // The colour reflects infiltration and wall results, but the pass flag passed into the
            // first summary text was taken before those adjustments.
            SlopeInfo.Foreground = pass ? Theme.Success : Theme.Danger;
        }
    }
}
