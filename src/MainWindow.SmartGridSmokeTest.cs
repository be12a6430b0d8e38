/*
 * Writes a small SI project with a three-point terrain table and four ditches, then loads it and
 * mounts a hidden three-column DataGrid that SmartSpreadsheetGrid takes over. The smoke test then
 * drives the grid's controller through several stages in a fixed order: paste preview, column
 * sort, add, multiply and interpolate, the SPT paste, keyboard edits, and the ElementTableDialog.
 * It reports each stage through Check. Every stage reads the result of the one before it, so they
 * cannot be reordered freely. Each UndoEdit or RedoEdit on the grid is followed by RebindGrid
 * before CurrentGridParam reads the table, because the grid would otherwise still hold the old
 * parameter object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using WpfOrientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;
using HydroStudio.Controls;
namespace HydroStudio
{
    public partial class MainWindow
    {
            // 引擎四智慧資料網格整合煙霧測試：貼上預覽、整欄批次運算、Undo/Redo、鍵盤操作與元素表對話框。
            private async Task RunSmartGridEngineV4IntegrationSmokeTestAsync(string workDir, Func<Task> Settle, Action<bool, string> Check)
            {
                // Fixes the display units to SI without persisting the choice, so the metre values
                // written and expected below are read back in SI.
                SetDisplayUnitSystem("SI", save: false);
                string path = System.IO.Path.Combine(workDir, "wave2_spreadsheet_test.toml");
                // The terrain table has three rows and is what the grid binds to first. The four
                // ditches carry design_q_cms 0.8, 1.1, 1.5 and 2.0, which the element table stage
                // later overwrites and undoes.
                File.WriteAllText(path,
                    "[project]\r\nname = \"引擎四智慧資料網格驗收測試\"\r\nlocation = \"臺中市\"\r\n\r\n"
                  + "[swc.rainfall]\r\nannual_rainfall_mm = 2800.0\r\n\r\n"
                  + "[terrain]\r\npoints = [\r\n  [0.0, 10.0, 8.5],\r\n  [20.0, 9.8, 8.2],\r\n  [40.0, 9.5, 7.9],\r\n]\r\ncell_size_m = 2.0\r\ncontour_interval_m = 0.5\r\n\r\n"
                  + "[[swc.ditches]]\r\nname = \"D1\"\r\nlength_m = 60.0\r\nsection = { shape = \"rectangular\", width = 0.6 }\r\nditch_depth_m = 0.8\r\nslope = 0.015\r\nn = 0.015\r\nlining = { type = \"concrete\" }\r\ndesign_q_cms = 0.8\r\n\r\n"
                  + "[[swc.ditches]]\r\nname = \"D2\"\r\nlength_m = 60.0\r\nsection = { shape = \"rectangular\", width = 0.8 }\r\nditch_depth_m = 0.9\r\nslope = 0.012\r\nn = 0.015\r\nlining = { type = \"concrete\" }\r\ndesign_q_cms = 1.1\r\n\r\n"
                  + "[[swc.ditches]]\r\nname = \"D3\"\r\nlength_m = 60.0\r\nsection = { shape = \"rectangular\", width = 1.0 }\r\nditch_depth_m = 1.0\r\nslope = 0.010\r\nn = 0.015\r\nlining = { type = \"concrete\" }\r\ndesign_q_cms = 1.5\r\n\r\n"
                  + "[[swc.ditches]]\r\nname = \"D4\"\r\nlength_m = 60.0\r\nsection = { shape = \"rectangular\", width = 1.2 }\r\nditch_depth_m = 1.1\r\nslope = 0.008\r\nn = 0.015\r\nlining = { type = \"concrete\" }\r\ndesign_q_cms = 2.0",
                    Encoding.UTF8);
                LoadProject(path);
                await Settle();

                // 掛載隱藏的三欄表格供控制器接管
                var holder = new StackPanel();
                var grid = new DataGrid { AutoGenerateColumns = false };
                grid.Columns.Add(new DataGridTextColumn { Header = "X" });
                grid.Columns.Add(new DataGridTextColumn { Header = "Y" });
                grid.Columns.Add(new DataGridTextColumn { Header = "Z" });
                holder.Children.Add(grid);
                // The zero-size, transparent, non-hit-testable border keeps the grid in the visual
                // tree without showing it or taking clicks. If PageTools is null, the grid is
                // never added.
                var gridShell = new Border { Width = 0, Height = 0, Opacity = 0, IsHitTestVisible = false, Child = holder };
                PageTools?.Children.Add(gridShell);

                // The finally block removes the hidden shell even when a stage throws part way
                // through.
                try
                {
                    // The grid has no DataContext yet, so RebindGrid falls back to terrain.points.
                    RebindGrid(grid);
                    await Settle();

                    SmartSpreadsheetGrid.ParamGridController? ctrl = SmartSpreadsheetGrid.GetController(grid);
                    Check(ctrl != null, "引擎四：ParamPanel 表格成功掛載 SmartSpreadsheetGrid.ParamGridController");

                    // ===== A. Excel 亂序複製貼入：100 列、含缺漏格、標題識別、確認前預覽 =====
                    // 建立 100 列資料：第 13、61 列沿用前一列里程（重複里程），另含 6 格缺漏
                    var store = new List<(double Sta, double Wide, double Depth, bool Miss)>();
                    for (int fi = 0; fi < 100; fi++)
                    {
                        // Rows 13 and 61 reuse the station index of the row before them, so
                        // stations 180 (12×15) and 900 (60×15) each appear twice. That gives the
                        // four duplicate-station rows expected after sorting.
                        int si = fi == 61 ? 60 : fi == 13 ? 12 : fi;
                        double sta = si * 15.0;
                        // Depth is linear in station: for example, station 15 gives wide 119.82
                        // and depth 117.32. Because of this, interpolated gaps later have an exact
                        // expected value.
                        double wide = 120.0 - sta * 0.012;
                        // fi % 15 == 10 holds for fi = 10, 25, 40, 55, 70 and 85, which gives the
                        // six missing depth cells checked throughout.
                        bool miss = fi % 15 == 10;
                        double depth = miss ? double.NaN : (117.5 - sta * 0.012);
                        store.Add((sta, wide, depth, miss));
                    }
                    // 貼入文字：欄序與資料欄序不同；前 40 列兩兩對調，每 7 列插入空白分隔列並夾一列註解
                    var perm = Enumerable.Range(0, 100).ToArray();
                    // Swaps pairs 0↔1 through 38↔39, so the first 40 pasted rows are out of order.
                    // perm[0] is 1, so the first pasted row is store[1].
                    for (int i = 0; i < 40; i += 2) { (perm[i], perm[i + 1]) = (perm[i + 1], perm[i]); }
                    var sb = new StringBuilder();
                    // The padded header lists depth, station, then wide, which is a different
                    // order from the grid's station, wide, depth. The checks below expect the
                    // paste to map each back to its own column.
                    sb.AppendLine("  管底高 (m) \t 里程 \t 地面高  ");
                    var wideUnits = new[] { " m", "m", " kPa", " tf/m²", "" };
                    var missTokens = new[] { "", "—", "NA", "-", "未測", " " };
                    int mi = 0;
                    for (int di = 0; di < 100; di++)
                    {
                        // A blank tab-only line goes before every seventh data row, and one
                        // comment line is added at row 33. The preview must still report exactly
                        // 100 rows, so these lines have to be skipped.
                        if (di % 7 == 0) { sb.AppendLine("   \t   \t  "); }
                        if (di == 33) { sb.AppendLine("# 測量隊中繼備註列"); }
                        var v = store[perm[di]];
                        // Stations of 1000 or more are quoted with thousands separators, for
                        // example 67×15 → "1,005.00 m". Smaller stations get a rotating suffix,
                        // including kPa and tf/m², which the parser has to strip.
                        string wcell = v.Sta >= 1000 ? "\"" + v.Sta.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture) + " m\""
                            : v.Sta.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + wideUnits[di % wideUnits.Length];
                        string dcell = v.Wide.ToString("#,##0.000", System.Globalization.CultureInfo.InvariantCulture) + " m";
                        // mi advances only on missing rows, so each of the six tokens, including
                        // the empty string and the single space, is used exactly once.
                        string hcell = v.Miss ? missTokens[mi++ % missTokens.Length]
                            : v.Depth.ToString("#,##0.000", System.Globalization.CultureInfo.InvariantCulture) + wideUnits[(di + 2) % wideUnits.Length];
                        sb.Append(hcell).Append('\t').Append(wcell).Append('\t').AppendLine(dcell);
                    }

                    // The table still holds the three terrain rows here. The preview check
                    // requires that count to be unchanged until the paste is confirmed.
                    int rowsBefore = CurrentGridParam(grid).Rows.Count;
                    var plan = ctrl.StagePasteWithPreview(sb.ToString());
                    bool previewShown = ctrl.IsPreviewBannerVisible;
                    bool previewOk = previewShown && plan.HasHeaderRow && plan.Rows.Count == 100
                        && ctrl.PreviewBannerMessage.Contains("100")
                        && CurrentGridParam(grid).Rows.Count == rowsBefore;
                    Check(previewOk, $"引擎四貼上預覽條：亂序標題識別={plan.HasHeaderRow}、預覽列數={plan.Rows.Count}、確認前原表未異動（{ctrl.PreviewBannerMessage}）");

                    // The confirmed paste is expected to leave exactly 100 rows, so it replaces
                    // the three terrain rows rather than appending to them.
                    int confirmed = ctrl.ConfirmPendingPaste();
                    var pasted = CurrentGridParam(grid).ExportMatrixWithNaN();
                    var exp = store[perm[0]];
                    // The first pasted row must equal store[1]: station 15, wide 119.82, depth
                    // 117.32. The six NaN depths must survive the paste.
                    bool pasteOk = confirmed == 100 && !ctrl.IsPreviewBannerVisible
                        && pasted.Count == 100
                        && Math.Abs(pasted[0][0] - exp.Sta) < 1e-6
                        && Math.Abs(pasted[0][1] - exp.Wide) < 1e-6
                        && Math.Abs(pasted[0][2] - exp.Depth) < 1e-6
                        && pasted.Count(r => double.IsNaN(r[2])) == 6;
                    Check(pasteOk, $"引擎四百列髒資料貼入：實貼 {pasted.Count}/100 列零漏列、亂序欄位精準歸位、保留待內插缺漏格 {pasted.Count(r => double.IsNaN(r[2]))} 格");

                    // ===== B. 整欄排序：遞增物理重排 + 重複里程標示 =====
                    int sortUpdated = ctrl.RunColumnBatchOperation(CurrentGridParam(grid),
                        0, SmartSpreadsheetGrid.ColumnBatchOperation.SortAscendingMarkDuplicates, 0);
                    // The sort in column 0 is expected to report 4 and to flag four rows as
                    // duplicates, that is, both rows of each repeated station.
                    var sortedParam = CurrentGridParam(grid);
                    var sorted = sortedParam.ExportMatrixWithNaN();
                    bool sortAsc = true;
                    for (int si2 = 1; si2 < sorted.Count; si2++)
                    {
                        // The 1e-9 tolerance lets equal stations pass, since only a strictly
                        // smaller successor breaks ascending order.
                        if (sorted[si2][0] + 1e-9 < sorted[si2 - 1][0]) { sortAsc = false; break; }
                    }
                    int dupRows = sortedParam.Rows.Count(r => r.IsDuplicateStation);
                    Check(sortAsc && sortUpdated == 4 && dupRows == 4, $"引擎四遞增排序與重複檢查：100 列遞增={sortAsc}、偵測並高亮標示重複里程列={dupRows} 列（預期 4 列）");

                    // 排序屬檔案內容變更：必須獨立 Undo/Redo
                    bool undo1 = UndoEdit(); RebindGrid(grid);
                    // The sort must be its own undo step: one undo has to restore the unsorted
                    // paste exactly, and one redo has to restore the sorted matrix.
                    bool undoSorted = undo1 && MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), pasted);
                    bool redo1 = RedoEdit(); RebindGrid(grid);
                    bool redoSorted = redo1 && MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), sorted);
                    Check(undoSorted && redoSorted, $"引擎四排序單步 Undo/Redo：復原零漂移={undoSorted}、重做零漂移={redoSorted}");

                    // 整欄加減常數，並驗證單步 Undo/Redo
                    int dupUpdated = ctrl.RunColumnBatchOperation(CurrentGridParam(grid),
                        1, SmartSpreadsheetGrid.ColumnBatchOperation.AddConstant, -0.5);
                    var added = CurrentGridParam(grid).ExportMatrixWithNaN();
                    // Column 1 has no gaps, so all 100 cells change. After sorting, the first row
                    // is station 0, so wide goes from 120 to 119.5.
                    bool twoBool = dupUpdated == 100 && Math.Abs(added[0][1] - (sorted[0][1] - 0.5)) < 1e-9;
                    // The return values of these undo and redo calls are not checked. Only the
                    // matrix comparisons below decide the result.
                    UndoEdit(); RebindGrid(grid);
                    bool undoAddOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), sorted);
                    RedoEdit(); RebindGrid(grid);
                    bool redoAddOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), added);
                    Check(twoBool && undoAddOk && redoAddOk, $"引擎四整欄加減常數（-0.50）：更新 {dupUpdated} 格、算術精準={twoBool}、復原零漂移={undoAddOk}、重做零漂移={redoAddOk}");

                    // ===== C. 整欄乘比例係數 =====
                    int multUpdated = ctrl.RunColumnBatchOperation(CurrentGridParam(grid),
                        2, SmartSpreadsheetGrid.ColumnBatchOperation.MultiplyFactor, 1.02);
                    var multed = CurrentGridParam(grid).ExportMatrixWithNaN();
                    // Multiplying column 2 must skip the NaN cells: 100 − 6 = 94 cells are updated
                    // and six stay NaN. For example, the first row's 117.5 becomes 119.85.
                    bool multOk = multUpdated == 94 && multed.Count(r => double.IsNaN(r[2])) == 6
                        && Math.Abs(multed[0][2] - added[0][2] * 1.02) < 1e-7;
                    UndoEdit(); RebindGrid(grid);
                    bool undoMultOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), added);
                    RedoEdit(); RebindGrid(grid);
                    bool redoMultOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), multed);
                    Check(multOk && undoMultOk && redoMultOk, $"引擎四整欄乘比例係數（×1.02）：更新非空 {multUpdated} 格、保留 6 缺漏格、復原零漂移={undoMultOk}、重做零漂移={redoMultOk}");

                    // ===== D. 缺漏格線性內插（里程為 X）=====
                    int interp = ctrl.RunColumnBatchOperation(CurrentGridParam(grid),
                        2, SmartSpreadsheetGrid.ColumnBatchOperation.LinearInterpolateMissing, 0);
                    var interped = CurrentGridParam(grid).ExportMatrixWithNaN();
                    // Exactly the six gaps must be filled, leaving no NaN in column 2.
                    bool interpOk = interp == 6 && interped.All(r => !double.IsNaN(r[2]));
                    for (int hi = 0; hi < interped.Count && interpOk; hi++)
                    {
                        double sta = interped[hi][0];
                        // Because depth is linear in station before scaling, each interpolated
                        // value equals the scaled line. For example, fi = 10 lies at station 150
                        // between stations 135 and 165, and is expected to be (117.5 − 1.8) × 1.02
                        // = 118.014.
                        double expH = (117.5 - 0.012 * sta) * 1.02;
                        if (Math.Abs(interped[hi][2] - expH) > 1e-5) { interpOk = false; }
                    }
                    UndoEdit(); RebindGrid(grid);
                    // Undoing the interpolation must bring back the six NaN cells exactly as they
                    // were after the multiply.
                    bool undoIpOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), multed);
                    RedoEdit(); RebindGrid(grid);
                    bool redoIpOk = MainWindow.MatricesEqualZeroDrift(CurrentGridParam(grid).ExportMatrixWithNaN(), interped);
                    Check(interpOk && undoIpOk && redoIpOk, $"引擎四缺漏格線性內插：補齊 {interp} 格、與里程線性理論值零誤差={interpOk}、復原重現 NaN 零漂移={undoIpOk}、重做零漂移={redoIpOk}");

                    // ===== E. SPT 鑽孔資料（標題亂序歸位、混合單位、缺漏保留）=====
                    const string spt =
                        "細料含量 (%)\t深度\t錘擊數\n"
                        + "35 %\t1.5 m\t8 擊\n"
                        + "—\t3.0 m\t12 擊\n"
                        + "15 %\t4.5 m\t22 擊\n";
                    // The headers name fines content, depth and blow count in that order. The
                    // check expects them placed as depth, N and FC, with the dash left as NaN.
                    // This paste replaces the 100 rows with 3.
                    var sptPlan = ctrl.StagePasteWithPreview(spt);
                    ctrl.ConfirmPendingPaste();
                    var sptNow = CurrentGridParam(grid).ExportMatrixWithNaN();
                    bool sptOk = sptPlan.HasHeaderRow && sptNow.Count == 3
                        && Math.Abs(sptNow[0][0] - 1.5) < 1e-6 && Math.Abs(sptNow[0][1] - 8) < 1e-6 && Math.Abs(sptNow[0][2] - 35) < 1e-6
                        && double.IsNaN(sptNow[1][2]);
                    Check(sptOk, "引擎四鑽孔 SPT 亂序標題對齊：「細料含量、深度、錘擊數」自動歸位至 [深度=1.5, N=8, FC=35] 並保留缺漏格");

                    // ===== F. 工作區邊界：末列 Enter 新增空白列、選取格清除 → 空白(NaN) =====
                    ctrl.MoveFocusToCell(2, 1, focusInput: false);
                    // The synthetic key event uses a FakePresentationSource and is raised as
                    // PreviewKeyDown, so the controller's preview handler receives Enter without
                    // real input.
                    var enterArgs = new KeyEventArgs(Keyboard.PrimaryDevice, new FakePresentationSource(), 0, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                    grid.RaiseEvent(enterArgs);
                    bool enterAdded = CurrentGridParam(grid).Rows.Count == 4
                        && double.IsNaN(CurrentGridParam(grid).Rows[3].X);
                    // Only one cell is selected here (row 0, column 1), so one cleared cell is
                    // expected, and its Y becomes NaN rather than zero.
                    ctrl.MoveFocusToCell(0, 1, focusInput: false);
                    int cleared = ctrl.ClearSelectedCells(CurrentGridParam(grid));
                    bool clearOk = cleared == 1 && double.IsNaN(CurrentGridParam(grid).Rows[0].Y);
                    Check(enterAdded && clearOk, $"引擎四純鍵盤連打：末列 Enter 自動新增空白列={enterAdded}、選取格清除為空白(NaN)={clearOk}");

                    // ===== G. ElementTableDialog 跨欄定點域寫入/排序/復原 =====
                    var table = new ElementTableDialog(this, "swc.ditches", _allParams);
                    var colQ = table.Columns.FirstOrDefault(c => c.RelPath == "design_q_cms");
                    var colW = table.Columns.FirstOrDefault(c => c.RelPath == "section.width");
                    var colN = table.Columns.FirstOrDefault(c => c.RelPath == "slope");
                    // If a column is not found, its raw name stands in as the header, so the
                    // pasted header line can still be built.
                    string hQ = colQ?.Header ?? "design_q_cms", hW = colW?.Header ?? "width", hN = colN?.Header ?? "slope";
                    // D2（第 2 列）流量欄留缺漏，供內插補值
                    string elemTable =
                        $"{hQ}\t{hW}\t{hN}\n"
                        + "1.20 m³/s\t0.70 m\t0.020\n"
                        + "—\t0.85 m\t0.018\n"
                        + "2.40 m³/s\t1.00 m\t0.016\n";
                    // The three data rows line up with D1 to D3. D2's flow is missing.
                    int elemPlanRows = table.StagePasteWithPreview(elemTable);
                    bool dlgPreviewShown = table.IsPastePreviewVisible && elemPlanRows == 3;
                    // At least 8 confirmed cells means 3 rows × 3 columns less the one missing
                    // cell.
                    int dlgConfirmed = table.ConfirmPendingPaste();
                    // 內插缺漏流量後提交：第 2 列 design_q_cms 依第 1、3 列線性補值
                    int dlgInterp = colQ != null ? table.InterpolateMissingColumn(colQ) : 0;
                    // Read before the commit, this is D1's loaded 0.8. After the single undo, D1
                    // must return to it, so the whole commit has to be one undo step.
                    double d1Q = _allParams.First(p => p.Path == "swc.ditches.0.design_q_cms").Number ?? 0;
                    int dlgUpdated = table.CommitChanges();
                    double d1QAfter = _allParams.First(p => p.Path == "swc.ditches.0.design_q_cms").Number ?? 0;
                    double d2Q = _allParams.First(p => p.Path == "swc.ditches.1.design_q_cms").Number ?? 0;
                    UndoEdit();   // 復原至修改前（單步）
                    double d1QUndone = _allParams.First(p => p.Path == "swc.ditches.0.design_q_cms").Number ?? 0;
                    // The single undo must bring D1 back from 1.2 to the value read before the
                    // commit, and D2 must read 1.8 after the commit.
                    bool dlgOk = dlgPreviewShown && dlgConfirmed >= 8 && dlgInterp == 1 && dlgUpdated >= 3
                        && Math.Abs(d1QAfter - 1.2) < 1e-6 && Math.Abs(d2Q - 1.8) < 1e-6 && Math.Abs(d1QUndone - d1Q) < 1e-6;
                    Check(dlgOk, $"引擎四 ElementTableDialog 整合：預覽條={dlgPreviewShown}、內插流量 D2={d2Q:0.00} cms、單步復原 D1={d1QAfter:0.00}→{d1QUndone:0.00} cms");
                }
                finally
                {
                    PageTools?.Children.Remove(gridShell);
                }
            }

            /// <summary>Binds a table grid to the current parameter of the path it showed (terrain.points
            /// at first); after an undo or redo the parameters are rebuilt, so the grid is rebound.</summary>
            private void RebindGrid(DataGrid grid)
            {
                // The grid's current parameter path is reused so the rebound grid keeps showing
                // the same table. Only the first bind falls back to terrain.points.
                string path = (grid.DataContext as ParamItem)?.Path ?? "terrain.points";
                // The parameter must match both the path and the Table kind. If none matches, the
                // grid keeps its previous binding unchanged.
                var param = _allParams.FirstOrDefault(p => p.Path == path && p.Kind == ParamKind.Table);
                if (param == null) return;
                grid.DataContext = param;
                grid.ItemsSource = param.Rows;
                SmartSpreadsheetGrid.AttachToParamDataGrid(grid);
            }

            /// <summary>The table parameter a grid is bound to.</summary>
            private ParamItem CurrentGridParam(DataGrid grid) => (ParamItem)grid.DataContext;

    }
}
