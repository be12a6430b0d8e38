/*
 * Adds spreadsheet-style editing to the DataGrids that show table parameters. A
 * ParamGridController is attached to each grid and kept in a weak table keyed by that grid; it
 * handles keys, the context menu and a preview banner. Pasted text goes through ParsePaste, which
 * uses TryCleanNumericOrMissingCell and MapHeader, into a pending PastePlan, and only
 * ConfirmPendingPaste writes it to the ParamItem. Batch operations and clearing export the table
 * as a matrix with NaN for empty cells, change it, and write it back whole with the
 * duplicate-station flags given by row index. Each write is then reported to the owning MainWindow
 * through Edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 參數表格（ParamItem 表格列）的試算表行為：Excel 貼上預覽（標題辨識、混合單位、缺漏格）、
/// 整欄批次運算（排序標示重複里程、加減常數、乘比例、缺漏格線性內插）、清除選取格與末列 Enter 新增列。
/// 每次寫入都以 <see cref="ParamItem.ApplyMatrixWithNaN"/> 整表套用，故一次操作即一步復原。
/// </summary>
internal static class SmartSpreadsheetGrid
{
    /// <summary>整欄批次運算。</summary>
    internal enum ColumnBatchOperation
    {
        /// <summary>
        /// Reorders whole rows by the chosen column; the value argument is not used here or for
        /// interpolation.
        /// </summary>
        SortAscendingMarkDuplicates,
        /// <summary>
        /// AddConstant and MultiplyFactor take their operand from the value argument and skip empty
        /// (NaN) cells.
        /// </summary>
        AddConstant,
        MultiplyFactor,
        LinearInterpolateMissing,
    }

    /// <summary>一次貼上的解析結果（確認前只是預覽，不動表格）。</summary>
    internal sealed class PastePlan
    {
        /// <summary>
        /// True when the first kept line had no number and was used to build ColumnMap instead of
        /// becoming a row.
        /// </summary>
        public bool HasHeaderRow { get; init; }
        /// <summary>
        /// Each array has the grid's column count; NaN marks a cell that was empty, a missing
        /// token, unreadable, or had no source column.
        /// </summary>
        public List<double[]> Rows { get; init; } = new();
        /// <summary>For each grid column, the pasted column it takes its values from (-1: none).</summary>
        public int[] ColumnMap { get; init; } = Array.Empty<int>();
        /// <summary>
        /// Counts data lines in which no mapped cell gave a number; blank and comment lines are
        /// dropped without being counted.
        /// </summary>
        public int SkippedLines { get; init; }
        /// <summary>
        /// Computed from Rows on each read, so it also counts cells left NaN because no pasted
        /// column maps to them.
        /// </summary>
        public int MissingCells => Rows.Sum(r => r.Count(double.IsNaN));
    }

    /// <summary>Tokens a survey sheet uses for an empty cell; all read as NaN.</summary>
    private static readonly HashSet<string> MissingTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "-", "--", "—", "–", "NA", "N/A", "NaN", "null", "未測", "缺", "無",
    };

    /// <summary>
    /// Header words per grid column. A pasted header cell that contains one of these words is sent
    /// to that column, whatever its position in the pasted block.
    /// </summary>
    private static readonly string[][] HeaderWords =
    {
        new[] { "里程", "樁號", "測站", "距離", "深度", "station", "sta", "chainage", "depth", "x" },
        new[] { "地面高", "地面", "錘擊數", "擊數", "ground", "spt", "n值", "n", "y" },
        new[] { "管底高", "管底", "細料含量", "細料", "invert", "fines", "fc", "z" },
    };

    /// <summary>
    /// Returns null for a grid that never went through AttachToParamDataGrid.
    /// </summary>
    internal static ParamGridController? GetController(DataGrid grid)
        => ParamGridController.Controllers.TryGetValue(grid, out var c) ? c : null;

    /// <summary>Attaches the spreadsheet controller to a table grid once; later calls keep it.</summary>
    internal static void AttachToParamDataGrid(DataGrid grid)
    {
        // A null grid is ignored, and the lookup keeps a grid from getting a second controller;
        // ConditionalWeakTable.Add would throw for a key already present.
        if (grid == null || ParamGridController.Controllers.TryGetValue(grid, out _)) return;
        ParamGridController.Controllers.Add(grid, new ParamGridController(grid));
    }

    /// <summary>表格參數的容器：找出其中的 DataGrid 並掛上控制器（容器尚未載入時於 Loaded 再找）。</summary>
    internal static void EnhanceTableContainer(DependencyObject container)
    {
        // When the grid is already in the container's visual tree it is attached at once.
        if (FindGrid(container) is { } grid) { AttachToParamDataGrid(grid); return; }
        // Otherwise the search runs again on each Loaded; repeats are harmless because
        // AttachToParamDataGrid keeps the first controller.
        if (container is FrameworkElement fe)
            fe.Loaded += (_, _) => { if (FindGrid(fe) is { } g) AttachToParamDataGrid(g); };
    }

    /// <summary>
    /// Depth-first search that returns the first DataGrid in child order, the root itself included.
    /// </summary>
    private static DataGrid? FindGrid(DependencyObject root)
    {
        if (root is DataGrid g) return g;
        // Only Visual nodes are descended into; anything else counts as a leaf.
        int n = root is Visual ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (int i = 0; i < n; i++)
            if (FindGrid(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// 清理一格文字：去引號、千分位與尾端單位（"1,005.00 m"、"8 擊"、"35 %"）；空白或缺漏記號回 NaN 並標 missing。
    /// Text that is neither a number nor a missing token gives false.
    /// </summary>
    internal static bool TryCleanNumericOrMissingCell(string? raw, out double value, out bool isMissing)
    {
        // Both outputs are set first, so every false return leaves value NaN and isMissing false.
        value = double.NaN;
        isMissing = false;
        // Quotes are removed between two whitespace trims, so a cell holding " "12" " reads as 12.
        var t = (raw ?? "").Trim().Trim('"').Trim();
        // An empty cell and a token such as "N/A" are both a successful read of a missing value.
        if (t.Length == 0 || MissingTokens.Contains(t))
        {
            isMissing = true;
            return true;
        }
        // Group 1 is an optional sign, digits that may hold commas, an optional fraction and
        // exponent; group 2 is whatever follows. Example: "1,005.00 m" gives "1,005.00" and "m".
        var m = Regex.Match(t, @"^([+-]?(?:\d[\d,]*)?(?:\.\d+)?(?:[eE][+-]?\d+)?)\s*(.*)$");
        // Commas only count as thousands separators, so "1,5" reads as 15, not 1.5.
        var num = m.Groups[1].Value.Replace(",", "");
        var unit = m.Groups[2].Value;
        // The unit tail may not hold digits, so "12 34" or "1.5.2" stay unreadable.
        if (!m.Success || !num.Any(char.IsAsciiDigit) || unit.Any(char.IsAsciiDigit)) return false;
        // Invariant culture fixes the dot as decimal mark; a value too large for a double, such as
        // 1e400, is refused by the finite check.
        if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) return false;
        value = v;
        return true;
    }

    /// <summary>
    /// A tab anywhere makes the line tab-separated, as Excel copies it, keeping empty cells in
    /// place; otherwise commas, semicolons or two or more spaces separate cells, so a single space
    /// stays inside a cell such as "8 擊".
    /// </summary>
    private static string[] SplitCells(string line)
        => line.Contains('\t') ? line.Split('\t') : Regex.Split(line.Trim(), @"\s*[,;]\s*|\s{2,}");

    /// <summary>
    /// 解析貼上文字：略過空白列與 # 註解列；首列若無數值即視為標題，依標題字詞把各欄歸位；
    /// 其餘列逐格清理，整列皆缺漏者略過。
    /// </summary>
    internal static PastePlan ParsePaste(string? text, int columns, IReadOnlyList<string>? gridHeaders = null)
    {
        // Line endings are normalised so CRLF and LF text split alike; null text gives one empty
        // line and an empty plan.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var rows = new List<double[]>();
        int[]? map = null;
        bool header = false;
        int skipped = 0;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Comment and blank lines are dropped before the header test, so a comment line cannot
            // become the header.
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith("//", StringComparison.Ordinal)) continue;
            var cells = SplitCells(line);
            // A line of separators only, such as tabs with nothing between them, is dropped as
            // well.
            if (cells.All(c => c.Trim().Length == 0)) continue;
            if (map == null)
            {
                // Only the first kept line decides between header and data; the identity map sends
                // pasted column i to grid column i.
                map = Enumerable.Range(0, columns).Select(i => i).ToArray();
                // A missing token is not a number here, so a first line such as "NA, -" also
                // counts as a header.
                bool anyNumber = cells.Any(c => TryCleanNumericOrMissingCell(c, out var v, out var miss) && !miss && !double.IsNaN(v));
                if (!anyNumber)
                {
                    header = true;
                    // The header line itself never becomes a row.
                    map = MapHeader(cells, columns, gridHeaders);
                    continue;
                }
            }
            // Grid columns that are unmapped or beyond the pasted width stay NaN.
            var row = new double[columns];
            bool any = false;
            for (int c = 0; c < columns; c++)
            {
                int src = map[c];
                row[c] = double.NaN;
                if (src < 0 || src >= cells.Length) continue;
                // A cell that fails to clean is treated like a missing one; only a real number
                // sets any.
                if (TryCleanNumericOrMissingCell(cells[src], out var v, out _) && !double.IsNaN(v))
                {
                    row[c] = v;
                    any = true;
                }
            }
            // A line whose mapped cells are all empty or unreadable, such as a second header line,
            // is counted as skipped.
            if (any) rows.Add(row);
            else skipped++;
        }
        // With no kept line at all, ColumnMap falls back to the identity map.
        return new PastePlan { HasHeaderRow = header, Rows = rows, ColumnMap = map ?? Enumerable.Range(0, columns).ToArray(), SkippedLines = skipped };
    }

    /// <summary>
    /// Assigns pasted header cells to grid columns in grid-column order, so an earlier column
    /// claims a shared word first; each pasted column is used at most once.
    /// </summary>
    private static int[] MapHeader(string[] cells, int columns, IReadOnlyList<string>? gridHeaders)
    {
        var map = Enumerable.Repeat(-1, columns).ToArray();
        var taken = new bool[cells.Length];
        // Lower-cases, trims and cuts from the first opening bracket on, so "地面高 (m)" and "Ground
        // (m)" compare as "地面高" and "ground".
        string Norm(string s) => Regex.Replace(s.Trim().ToLowerInvariant(), @"\s*[\(（\[].*$", "");
        for (int c = 0; c < columns; c++)
        {
            var words = new List<string>();
            // The grid's own header for this column is tried along with the built-in words for its
            // position.
            if (gridHeaders != null && c < gridHeaders.Count && !string.IsNullOrWhiteSpace(gridHeaders[c])) words.Add(Norm(gridHeaders[c]));
            if (c < HeaderWords.Length) words.AddRange(HeaderWords[c]);
            // Longer words are tried first, so "管底高" wins over a one-letter "z".
            foreach (var w in words.Where(w => w.Length > 0).OrderByDescending(w => w.Length))
            {
                // Words of one or two characters must equal the whole cell, so "x" or "n" does not
                // match inside "index"; longer words match as substrings, so "sta" finds
                // "station".
                int hit = Array.FindIndex(cells, h => Norm(h) is var n && (w.Length <= 2 ? n == w : n.Contains(w, StringComparison.Ordinal)));
                // When the first cell matching this word is already taken, the loop goes on to the
                // next, shorter word.
                if (hit >= 0 && !taken[hit]) { map[c] = hit; taken[hit] = true; break; }
            }
        }
        // Columns the header did not name take the remaining pasted columns in order.
        for (int c = 0; c < columns; c++)
        {
            if (map[c] >= 0) continue;
            // Unclaimed pasted columns are handed out lowest first; once none remain, the rest
            // stay -1 and read as empty. Example: grid of 3, header "深度, 備註, 擊數" maps 0→0, 1→2,
            // and column 2 gets 備註, whose text then reads as NaN.
            int free = Array.FindIndex(taken, t => !t);
            if (free < 0) break;
            map[c] = free;
            taken[free] = true;
        }
        return map;
    }

    /// <summary>
    /// 對矩陣的一欄做批次運算，回傳異動格數（排序則回傳標示重複的列數）。
    /// <paramref name="duplicates"/> is the set of rows flagged as repeating the sort column's value.
    /// </summary>
    internal static int RunColumnBatch(List<double[]> m, int col, ColumnBatchOperation op, double value, ref HashSet<int> duplicates)
    {
        // The matrix is changed in place; the caller writes it back.
        switch (op)
        {
            case ColumnBatchOperation.SortAscendingMarkDuplicates:
            {
                // A stable sort with missing values last.
                var sorted = m.Select((r, i) => (r, i)).OrderBy(t => double.IsNaN(t.r[col]) ? 1 : 0)
                    .ThenBy(t => double.IsNaN(t.r[col]) ? 0 : t.r[col]).ThenBy(t => t.i).Select(t => t.r).ToList();
                // The list is refilled rather than replaced, so the caller's reference sees the
                // new order; rows move as whole arrays, keeping their other columns together.
                m.Clear();
                m.AddRange(sorted);
                // Earlier flags are dropped, since their row indexes refer to the old order.
                duplicates = new HashSet<int>();
                // Each adjacent pair within 1e-9 flags both rows, so three equal stations at rows
                // 4, 5 and 6 flag three rows and the return is 3.
                for (int i = 1; i < m.Count; i++)
                    if (!double.IsNaN(m[i][col]) && Math.Abs(m[i][col] - m[i - 1][col]) < 1e-9)
                    {
                        duplicates.Add(i - 1);
                        duplicates.Add(i);
                    }
                return duplicates.Count;
            }
            case ColumnBatchOperation.AddConstant:
            case ColumnBatchOperation.MultiplyFactor:
            {
                int n = 0;
                foreach (var r in m)
                {
                    // Empty cells stay empty and are not counted; a factor of 0 still counts each
                    // filled cell as changed.
                    if (double.IsNaN(r[col])) continue;
                    r[col] = op == ColumnBatchOperation.AddConstant ? r[col] + value : r[col] * value;
                    n++;
                }
                return n;
            }
            case ColumnBatchOperation.LinearInterpolateMissing:
            {
                // Column 0 is the station axis; a gap takes the straight line between the nearest
                // filled rows above and below. Gaps at either end stay empty.
                int n = 0;
                for (int i = 0; i < m.Count; i++)
                {
                    if (!double.IsNaN(m[i][col])) continue;
                    int a = i - 1, b = i + 1;
                    while (a >= 0 && double.IsNaN(m[a][col])) a--;
                    while (b < m.Count && double.IsNaN(m[b][col])) b++;
                    // A run of gaps that reaches the first or last row is left empty and not
                    // counted.
                    if (a < 0 || b >= m.Count) continue;
                    double x0 = m[a][0], x1 = m[b][0], x = m[i][0];
                    // On column 0 itself, with equal bracketing stations, or with no station in
                    // the gap row, the fraction falls back to row position. Example: stations 0
                    // and 10 holding 2 and 6, a gap row at station 5 gives f 0.5 and the value 4.
                    double f = col == 0 || Math.Abs(x1 - x0) < 1e-12 || double.IsNaN(x) ? (double)(i - a) / (b - a) : (x - x0) / (x1 - x0);
                    // A filled gap becomes the lower neighbour for the next gap in the same run.
                    m[i][col] = m[a][col] + (m[b][col] - m[a][col]) * f;
                    n++;
                }
                return n;
            }
        }
        // Any other operation value changes nothing.
        return 0;
    }

    /// <summary>One table grid's spreadsheet behaviour.</summary>
    internal sealed class ParamGridController
    {
        // Kept here rather than on the outer class, so the cell and paste parsers never load WPF types.
        internal static readonly ConditionalWeakTable<DataGrid, ParamGridController> Controllers = new();

        private readonly DataGrid _grid;
        /// <summary>
        /// Holds the staged paste between StagePasteWithPreview and confirm or cancel; while set,
        /// Enter and Escape belong to the preview.
        /// </summary>
        private PastePlan? _pending;
        /// <summary>
        /// Built on first show, then only hidden and shown again.
        /// </summary>
        private Border? _banner;
        private TextBlock? _bannerText;

        internal ParamGridController(DataGrid grid)
        {
            _grid = grid;
            // Cell selection lets Delete and ClearSelectedCells work on single cells.
            _grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            _grid.PreviewKeyDown += OnPreviewKeyDown;
            // The menu is rebuilt on each opening, so its labels follow the current UI language.
            _grid.ContextMenuOpening += (_, _) => _grid.ContextMenu = BuildMenu();
            _grid.ContextMenu = BuildMenu();
        }

        public bool IsPreviewBannerVisible => _pending != null;
        public string PreviewBannerMessage { get; private set; } = "";

        /// <summary>
        /// Null when the grid is not bound to a ParamItem; the key and menu handlers check it
        /// before writing.
        /// </summary>
        private ParamItem? Param => _grid.DataContext as ParamItem;

        /// <summary>
        /// Header texts handed to MapHeader, so a pasted header that matches a grid header lands in
        /// that column.
        /// </summary>
        private IReadOnlyList<string> Headers => _grid.Columns.Select(c => c.Header?.ToString() ?? "").ToList();

        /// <summary>解析貼上文字並顯示預覽條；確認前表格不變。</summary>
        public PastePlan StagePasteWithPreview(string text)
        {
            // The column count comes from the parameter when it reports a positive one, otherwise
            // from the grid, and is never below 1.
            int cols = Param?.Columns is int c and > 0 ? c : Math.Max(1, _grid.Columns.Count);
            var plan = ParsePaste(text, cols, Headers);
            // Staging replaces any earlier unconfirmed plan.
            _pending = plan;
            PreviewBannerMessage = UiI18n.Pick(
                $"貼上預覽：{plan.Rows.Count} 列{(plan.HasHeaderRow ? "（已依標題歸位）" : "")}，缺漏 {plan.MissingCells} 格，略過 {plan.SkippedLines} 列。按 Enter 確認、Esc 取消。",
                $"Paste preview: {plan.Rows.Count} rows{(plan.HasHeaderRow ? " (columns matched by header)" : "")}, {plan.MissingCells} missing cells, {plan.SkippedLines} lines skipped. Enter to confirm, Esc to cancel.",
                $"貼付プレビュー：{plan.Rows.Count} 行{(plan.HasHeaderRow ? "（見出しで列を対応）" : "")}、欠測 {plan.MissingCells} セル、{plan.SkippedLines} 行をスキップ。Enter で確定、Esc で取消。");
            ShowBanner(true);
            return plan;
        }

        /// <summary>套用待確認的貼上（整表取代），回傳貼上列數。</summary>
        public int ConfirmPendingPaste()
        {
            // The plan is taken and cleared first, so the banner closes even when nothing is
            // written.
            var plan = _pending;
            _pending = null;
            ShowBanner(false);
            // An empty plan leaves the table as it is and returns 0.
            if (plan == null || Param is not { } p || plan.Rows.Count == 0) return 0;
            p.ApplyMatrixWithNaN(plan.Rows);
            // The status shows as a warning when any pasted cell is empty.
            Edited(UiI18n.Pick($"已貼上 {plan.Rows.Count} 列", $"Pasted {plan.Rows.Count} rows", $"{plan.Rows.Count} 行を貼り付けました"), plan.MissingCells > 0);
            return plan.Rows.Count;
        }

        public void CancelPendingPaste()
        {
            _pending = null;
            ShowBanner(false);
        }

        /// <summary>整欄批次運算，整表寫回一次（一步復原）。</summary>
        public int RunColumnBatchOperation(ParamItem param, int column, ColumnBatchOperation op, double value)
        {
            var m = param.ExportMatrixWithNaN();
            // An empty table or a column outside the matrix width does nothing and returns 0.
            if (m.Count == 0 || column < 0 || column >= m[0].Length) return 0;
            // Current duplicate flags are gathered by row index; only the sort replaces them, and
            // the other operations keep rows in place so these indexes stay valid.
            var dups = new HashSet<int>(param.Rows.Select((r, i) => (r, i)).Where(t => t.r.IsDuplicateStation).Select(t => t.i));
            int n = RunColumnBatch(m, column, op, value, ref dups);
            // Sorting always writes back, even with no duplicates, because row order may have
            // changed; other operations write only when a cell changed.
            if (n > 0 || op == ColumnBatchOperation.SortAscendingMarkDuplicates)
            {
                param.ApplyMatrixWithNaN(m, dups);
                // Only a sort that found duplicates is reported as a warning.
                Edited(op == ColumnBatchOperation.SortAscendingMarkDuplicates
                    ? UiI18n.Pick($"已排序，{n} 列里程重複", $"Sorted; {n} rows repeat a station", $"並べ替え済み。{n} 行で測点が重複")
                    : UiI18n.Pick($"已更新 {n} 格", $"Updated {n} cells", $"{n} セルを更新"), op == ColumnBatchOperation.SortAscendingMarkDuplicates && n > 0);
            }
            return n;
        }

        public void MoveFocusToCell(int row, int column, bool focusInput = true)
        {
            // Positions outside the grid are ignored.
            if (row < 0 || row >= _grid.Items.Count || column < 0 || column >= _grid.Columns.Count) return;
            var cell = new DataGridCellInfo(_grid.Items[row], _grid.Columns[column]);
            _grid.SelectedCells.Clear();
            _grid.CurrentCell = cell;
            _grid.SelectedCells.Add(cell);
            // With focusInput false the cell only becomes current and selected, without scrolling
            // or edit mode.
            if (focusInput)
            {
                _grid.ScrollIntoView(_grid.Items[row], _grid.Columns[column]);
                _grid.Focus();
                _grid.BeginEdit();
            }
        }

        /// <summary>選取格清為空白（NaN），回傳清除格數。</summary>
        public int ClearSelectedCells(ParamItem param)
        {
            // Falls back to the current cell when nothing is selected.
            var cells = _grid.SelectedCells.Count > 0 ? _grid.SelectedCells.ToList()
                : _grid.CurrentCell.IsValid ? new List<DataGridCellInfo> { _grid.CurrentCell } : new List<DataGridCellInfo>();
            var m = param.ExportMatrixWithNaN();
            int n = 0;
            foreach (var c in cells)
            {
                // Cells whose item is not one of the parameter's rows, such as the new-item
                // placeholder, give -1 and are skipped.
                int r = param.Rows.IndexOf(c.Item as PointRow);
                int col = c.Column?.DisplayIndex ?? -1;
                // Already-empty cells are not counted, so the return is the number of cells
                // actually cleared.
                if (r < 0 || col < 0 || col >= (m.Count > 0 ? m[0].Length : 0) || double.IsNaN(m[r][col])) continue;
                m[r][col] = double.NaN;
                n++;
            }
            if (n > 0)
            {
                // Flags go back unchanged, since clearing does not move rows.
                var dups = new HashSet<int>(param.Rows.Select((r, i) => (r, i)).Where(t => t.r.IsDuplicateStation).Select(t => t.i));
                param.ApplyMatrixWithNaN(m, dups);
                Edited(UiI18n.Pick($"已清除 {n} 格", $"Cleared {n} cells", $"{n} セルをクリア"), false);
            }
            return n;
        }

        /// <summary>Tells the window that the table changed and shows the outcome in its status bar.</summary>
        private void Edited(string message, bool warning)
        {
            // Nothing is reported when the grid is not hosted in a MainWindow.
            if (Window.GetWindow(_grid) is MainWindow w)
            {
                w.NotifySpreadsheetEdited();
                w.ReportSpreadsheetStatus(message, warning);
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While a preview is pending, Enter and Escape act on it before any other key rule, so
            // Enter cannot add a row then.
            if (_pending != null && (e.Key == Key.Enter || e.Key == Key.Escape))
            {
                if (e.Key == Key.Enter) ConfirmPendingPaste(); else CancelPendingPaste();
                e.Handled = true;
                return;
            }
            // Only Ctrl with no other modifier stages a preview in place of the grid's own paste;
            // Ctrl+Shift+V is left to the grid.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsText())
            {
                StagePasteWithPreview(Clipboard.GetText());
                e.Handled = true;
                return;
            }
            // Delete clears cells only outside edit mode, so inside an editing cell it still
            // deletes characters.
            if (e.Key == Key.Delete && Param is { } dp && !IsEditing())
            {
                ClearSelectedCells(dp);
                e.Handled = true;
                return;
            }
            // Enter on the last row adds a blank row and moves down to it, so a column can be typed
            // in without the mouse.
            if (e.Key == Key.Enter && Param is { } p && !IsEditing()
                && _grid.CurrentCell.Item is PointRow row && p.Rows.Count > 0 && ReferenceEquals(p.Rows[^1], row))
            {
                // The new row keeps the current column.
                int col = _grid.CurrentCell.Column?.DisplayIndex ?? 0;
                p.AddBlankRow();
                MoveFocusToCell(p.Rows.Count - 1, col, focusInput: false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Detects edit mode through the DataGridCell that hosts the current cell's content; false
        /// when there is no current cell or its content is not a FrameworkElement.
        /// </summary>
        private bool IsEditing()
            => _grid.CurrentCell.Column?.GetCellContent(_grid.CurrentCell.Item) is FrameworkElement fe
               && fe.Parent is DataGridCell { IsEditing: true };

        private ContextMenu BuildMenu()
        {
            var menu = new ContextMenu();
            void Add(string header, Action act)
            {
                var mi = new MenuItem { Header = header };
                mi.Click += (_, _) => act();
                menu.Items.Add(mi);
            }
            // Current cell's display position, or 0 when there is none.
            int Col() => _grid.CurrentCell.Column?.DisplayIndex ?? 0;
            void Batch(ColumnBatchOperation op, double v)
            {
                if (Param is { } p) RunColumnBatchOperation(p, Col(), op, v);
            }
            void Ask(ColumnBatchOperation op, string title, string def)
            {
                var dlg = new InputDialog(title, title, def) { Owner = Window.GetWindow(_grid) };
                // The value is parsed with a dot as decimal mark; a cancelled dialog or text that
                // does not parse does nothing.
                if (dlg.ShowDialog() == true && double.TryParse(dlg.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    Batch(op, v);
            }
            Add(UiI18n.Pick("📋 貼上 Excel（預覽）", "📋 Paste Excel (preview)", "📋 Excel 貼付（プレビュー）"),
                () => { if (Clipboard.ContainsText()) StagePasteWithPreview(Clipboard.GetText()); });
            menu.Items.Add(new Separator());
            Add(UiI18n.Pick("整欄遞增排序並標示重複", "Sort column ascending, mark duplicates", "列を昇順に並べ替え・重複を表示"),
                () => Batch(ColumnBatchOperation.SortAscendingMarkDuplicates, 0));
            Add(UiI18n.Pick("整欄加減常數…", "Add constant to column…", "列に定数を加算…"),
                () => Ask(ColumnBatchOperation.AddConstant, UiI18n.Pick("加減常數", "Constant to add", "加算する定数"), "0"));
            Add(UiI18n.Pick("整欄乘比例係數…", "Multiply column by factor…", "列に係数を乗算…"),
                () => Ask(ColumnBatchOperation.MultiplyFactor, UiI18n.Pick("比例係數", "Factor", "係数"), "1"));
            Add(UiI18n.Pick("缺漏格線性內插", "Interpolate missing cells", "欠測セルを線形補間"),
                () => Batch(ColumnBatchOperation.LinearInterpolateMissing, 0));
            Add(UiI18n.Pick("清除選取格", "Clear selected cells", "選択セルをクリア"),
                () => { if (Param is { } p) ClearSelectedCells(p); });
            return menu;
        }

        private void ShowBanner(bool show)
        {
            // The banner is built only when the grid's direct parent is a Panel; otherwise the
            // preview and its keys still work, with no banner shown.
            if (show && _banner == null && _grid.Parent is Panel panel)
            {
                _bannerText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                var ok = new Button { Content = UiI18n.Pick("確認貼上", "Confirm", "確定"), Margin = new Thickness(6, 0, 0, 0) };
                ok.Click += (_, _) => ConfirmPendingPaste();
                var cancel = new Button { Content = UiI18n.Pick("取消", "Cancel", "取消"), Margin = new Thickness(4, 0, 0, 0) };
                cancel.Click += (_, _) => CancelPendingPaste();
                var dock = new DockPanel();
                // Both buttons are added before the text, so the text, as last child, fills the
                // remaining width.
                DockPanel.SetDock(cancel, Dock.Right);
                DockPanel.SetDock(ok, Dock.Right);
                dock.Children.Add(cancel);
                dock.Children.Add(ok);
                dock.Children.Add(_bannerText);
                _banner = new Border { Child = dock, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 4) };
                _banner.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
                if (panel is DockPanel) DockPanel.SetDock(_banner, Dock.Top);
                // Inserted just above the grid; if the grid is not found in the panel, IndexOf
                // gives -1 and the banner goes first.
                panel.Children.Insert(Math.Max(0, panel.Children.IndexOf(_grid)), _banner);
            }
            // The message is refreshed on every call, including hides.
            if (_bannerText != null) _bannerText.Text = PreviewBannerMessage;
            if (_banner != null) _banner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
