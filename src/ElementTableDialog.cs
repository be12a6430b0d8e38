using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace HydroStudio;

/// <summary>
/// Lists every element of one array parameter (all ditches, all walls…) as one row each, with one
/// column per scalar field. Edits, pastes, batch edits and column operations go into a draft;
/// "Apply changes" writes the dirty cells back to the parameters as one undo step.
/// </summary>
internal sealed class ElementTableDialog : Window
{
    /// <summary>One scalar field shared by the elements (path relative to the element).</summary>
    internal sealed class Column
    {
        public string RelPath { get; init; } = "";
        public string Header { get; init; } = "";
        public ParamKind Kind { get; init; }
        public string Unit { get; init; } = "";
        public bool IsInteger { get; init; }
        /// <summary>Set in no element's file and not required: hidden until "Show all optional fields".</summary>
        public bool Optional { get; init; }
        public int Index { get; init; }
        public bool IsNumeric => Kind is ParamKind.Number or ParamKind.Integer;
    }

    /// <summary>One element: its draft cell texts beside the texts it started with.</summary>
    internal sealed class Row : INotifyPropertyChanged
    {
        public int Index { get; init; }
        public string Name { get; init; } = "";
        public ParamItem?[] Items { get; init; } = [];
        public string[] Original { get; init; } = [];
        public string[] Cells { get; init; } = [];
        public bool IsDuplicate { get; set; }

        public string this[int i]
        {
            get => Cells[i];
            set { if (Cells[i] == value) return; Cells[i] = value ?? ""; Changed(); }
        }

        public int DirtyCount => Cells.Where((c, i) => Items[i] != null && c != Original[i]).Count();

        public void Changed()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDuplicate)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly MainWindow _owner;
    private readonly string _arrayPath;
    private readonly string _element;
    private readonly HashSet<int> _preselected;
    private readonly ObservableCollection<Row> _visible = new();
    private readonly DataGrid _grid;
    private readonly TextBox _filter;
    private readonly CheckBox _showAll;
    private readonly CheckBox? _onlySelected;
    private readonly TextBlock _summary;
    private readonly Border _previewBar;
    private readonly TextBlock _previewText;
    private readonly ComboBox _batchField;
    private readonly ComboBox _batchOp;
    private readonly TextBox _batchValue;
    private List<(Row Row, int Col, string Value)>? _pendingPaste;
    private Column? _sortColumn;
    private string _note = "";

    public List<Column> Columns { get; } = new();
    public List<Row> AllRows { get; } = new();
    public bool IsPastePreviewVisible => _previewBar.Visibility == Visibility.Visible;

    public ElementTableDialog(MainWindow owner, string arrayPath, IEnumerable<ParamItem> allParams, IEnumerable<int>? preselectedIndices = null)
    {
        _owner = owner;
        _arrayPath = arrayPath;
        _element = ParamBuilder.ElementNameText(arrayPath);
        _preselected = new HashSet<int>(preselectedIndices ?? []);
        BuildModel(allParams.ToList());

        Title = _preselected.Count > 0 ? ElementTableText.TitleSelected(_element, _preselected.Count, AllRows.Count) : ElementTableText.TitleAll(_element, AllRows.Count);
        Width = 1100;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var root = new DockPanel { Margin = new Thickness(10) };

        // ── Top bar: filter, column and selection toggles, copy and paste ──
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(new TextBlock { Text = ElementTableText.FilterLabel, VerticalAlignment = VerticalAlignment.Center });
        _filter = new TextBox { Width = 200, ToolTip = ElementTableText.FilterTip, Margin = new Thickness(0, 0, 10, 0) };
        _filter.TextChanged += (_, _) => RefreshRows();
        top.Children.Add(_filter);
        _showAll = new CheckBox { Content = ElementTableText.ShowAllColumns, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        _showAll.Click += (_, _) => RebuildColumns();
        top.Children.Add(_showAll);
        if (_preselected.Count > 0)
        {
            _onlySelected = new CheckBox { Content = ElementTableText.OnlySelected(_preselected.Count), ToolTip = ElementTableText.OnlySelectedTip, IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _onlySelected.Click += (_, _) => RefreshRows();
            top.Children.Add(_onlySelected);
        }
        top.Children.Add(MakeButton(ElementTableText.SelectVisibleRows, (_, _) => _grid!.SelectAll()));
        top.Children.Add(MakeButton(ElementTableText.CopyButton, (_, _) => CopyToClipboard(), ElementTableText.CopyTip));
        top.Children.Add(MakeButton(ElementTableText.PasteButton, (_, _) => PasteFromClipboard(), ElementTableText.PasteTip));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // ── Batch edit bar ──
        var batch = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        batch.Children.Add(new TextBlock { Text = ElementTableText.BatchLabel, VerticalAlignment = VerticalAlignment.Center });
        batch.Children.Add(new TextBlock { Text = ElementTableText.FieldLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        _batchField = new ComboBox { Width = 220, DisplayMemberPath = nameof(Column.Header), Margin = new Thickness(0, 0, 6, 0) };
        batch.Children.Add(_batchField);
        _batchOp = new ComboBox { Width = 130, Margin = new Thickness(0, 0, 6, 0) };
        _batchOp.Items.Add(ElementTableText.OpSet);
        _batchOp.Items.Add(ElementTableText.OpAdd);
        _batchOp.Items.Add(ElementTableText.OpScale);
        _batchOp.SelectedIndex = 0;
        batch.Children.Add(_batchOp);
        _batchValue = new TextBox { Width = 120, Margin = new Thickness(0, 0, 6, 0) };
        batch.Children.Add(_batchValue);
        _batchField.SelectionChanged += (_, _) =>
        {
            // A yes/no field only takes "set"; its value box offers the enabled wording as a hint.
            bool isBool = (_batchField.SelectedItem as Column)?.Kind == ParamKind.Bool;
            _batchOp.IsEnabled = !isBool && (_batchField.SelectedItem as Column)?.IsNumeric == true;
            if (!_batchOp.IsEnabled) _batchOp.SelectedIndex = 0;
            _batchValue.ToolTip = isBool ? ElementTableText.BoolEnabled : null;
        };
        batch.Children.Add(MakeButton(ElementTableText.ApplyToSelection, (_, _) => ApplyBatch()));
        DockPanel.SetDock(batch, Dock.Top);
        root.Children.Add(batch);

        // ── Paste preview banner ──
        _previewText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var previewRow = new DockPanel();
        var previewButtons = new StackPanel { Orientation = Orientation.Horizontal };
        previewButtons.Children.Add(MakeButton(ElementTableText.ConfirmPaste, (_, _) => ConfirmPendingPaste()));
        previewButtons.Children.Add(MakeButton(ElementTableText.CancelPaste, (_, _) => CancelPendingPaste()));
        DockPanel.SetDock(previewButtons, Dock.Right);
        previewRow.Children.Add(previewButtons);
        previewRow.Children.Add(_previewText);
        _previewBar = new Border { Child = previewRow, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
        _previewBar.SetResourceReference(Border.BackgroundProperty, "WarningSoft");
        DockPanel.SetDock(_previewBar, Dock.Top);
        root.Children.Add(_previewBar);

        // ── Bottom: summary and the commit buttons ──
        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(MakeButton(ElementTableText.DiscardEdits, (_, _) => DiscardEdits()));
        buttons.Children.Add(MakeButton(ElementTableText.CancelButton, (_, _) => Close()));
        var apply = MakeButton(ElementTableText.ApplyChanges, (_, _) =>
        {
            int n = CommitChanges();
            if (n > 0) _owner.SetStatus(ElementTableText.Committed(_element, n), Theme.Success);
            DialogResult = true;
        });
        apply.IsDefault = true;
        buttons.Children.Add(apply);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        bottom.Children.Add(_summary);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // ── The table ──
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.All,
            ItemsSource = _visible,
            FrozenColumnCount = 1,
        };
        var dupStyle = new Style(typeof(DataGridRow));
        var dupTrigger = new DataTrigger { Binding = new Binding(nameof(Row.IsDuplicate)), Value = true };
        dupTrigger.Setters.Add(new Setter(DataGridRow.BackgroundProperty, new DynamicResourceExtension("WarningSoft")));
        dupStyle.Triggers.Add(dupTrigger);
        _grid.RowStyle = dupStyle;
        _grid.SelectionChanged += (_, _) => UpdateSummary();
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateSummary));
        _grid.PreviewKeyDown += (_, e) =>
        {
            if (_grid.IsKeyboardFocusWithin && e.OriginalSource is TextBox) return;
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) { CopyToClipboard(); e.Handled = true; }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control) { PasteFromClipboard(); e.Handled = true; }
        };
        // The menu is refilled for the column under the pointer each time it opens.
        _grid.ContextMenu = new ContextMenu();
        _grid.ContextMenuOpening += (_, e) => FillContextMenu(_grid.ContextMenu, e.OriginalSource as DependencyObject);
        root.Children.Add(_grid);

        Content = root;
        RebuildColumns();
    }

    private static Button MakeButton(string text, RoutedEventHandler click, string? tip = null)
    {
        var b = new Button { Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
        b.Click += click;
        return b;
    }

    // ===== Model =====

    private void BuildModel(List<ParamItem> all)
    {
        var list = all.FirstOrDefault(p => p.Path == _arrayPath && p.Kind == ParamKind.List);
        int count = list?.Count ?? 0;
        if (count == 0) return;

        // Columns: the scalar fields of the elements, in the order they first appear. Fields inside
        // a nested array (a numeric path segment) belong to that array's own table.
        var byRel = new Dictionary<string, List<ParamItem>>(StringComparer.Ordinal);
        var order = new List<string>();
        var perElement = new Dictionary<(int, string), ParamItem>();
        for (int i = 0; i < count; i++)
        {
            string prefix = $"{_arrayPath}.{i}.";
            foreach (var p in all)
            {
                if (p.IsHeader || !p.Path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (p.Kind is not (ParamKind.Number or ParamKind.Integer or ParamKind.Bool or ParamKind.Choice or ParamKind.Text)) continue;
                string rel = p.Path.Substring(prefix.Length);
                if (rel.Split('.').Any(s => s.Length > 0 && s.All(char.IsDigit))) continue;
                if (!byRel.TryGetValue(rel, out var items)) { byRel[rel] = items = new(); order.Add(rel); }
                items.Add(p);
                perElement[(i, rel)] = p;
            }
        }
        // The name field is the row's title column, not a value column.
        order.Remove("name");
        foreach (var rel in order)
        {
            var first = byRel[rel][0];
            string label = first.ShortLabel.Length > 0 ? (UiI18n.IsZh ? first.ShortLabel : first.ShortLabelTri.Text) : first.DisplayLabel;
            if (first.HasUnit) label += $" ({first.DisplayUnit})";
            Columns.Add(new Column
            {
                RelPath = rel, Header = label, Kind = first.Kind, Unit = first.Unit, IsInteger = first.IsInteger,
                Optional = !byRel[rel].Any(p => p.InFile || p.Required), Index = Columns.Count,
            });
        }

        for (int i = 0; i < count; i++)
        {
            var head = all.FirstOrDefault(p => p.Path == $"{_arrayPath}.{i}" && p.Kind == ParamKind.Element);
            string name = perElement.TryGetValue((i, "name"), out var np) && np.Text.Length > 0 ? np.Text
                : head != null ? head.DisplayLabel : $"#{i + 1}";
            var items = new ParamItem?[Columns.Count];
            var cells = new string[Columns.Count];
            foreach (var c in Columns)
            {
                perElement.TryGetValue((i, c.RelPath), out var p);
                items[c.Index] = p;
                cells[c.Index] = p == null ? "" : CellText(p);
            }
            AllRows.Add(new Row { Index = i, Name = name, Items = items, Cells = cells, Original = (string[])cells.Clone() });
        }
    }

    private static string CellText(ParamItem p) => p.Kind switch
    {
        ParamKind.Number or ParamKind.Integer => p.Number is { } n ? UiUnits.FormatDisplayNumber(n, p.Unit, p.IsInteger) : "",
        ParamKind.Bool => p.BoolValue ? "true" : "false",
        ParamKind.Choice => p.Selected?.Value ?? "",
        _ => p.Text,
    };

    private static string Num(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>Reads a draft number: units and thousands separators are cleaned off; a missing
    /// marker (blank, —, NA…) gives NaN.</summary>
    private static bool TryCell(string text, out double v)
    {
        if (string.IsNullOrWhiteSpace(text)) { v = double.NaN; return true; }
        if (SmartSpreadsheetGrid.TryCleanNumericOrMissingCell(text.Trim().Trim('"').Trim(), out v, out _)) return true;
        return double.TryParse(text.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    }

    private IEnumerable<Column> ShownColumns => Columns.Where(c => _showAll?.IsChecked == true || !c.Optional);

    private void RebuildColumns()
    {
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridTextColumn { Header = ElementTableText.IdNameColumn(_element), Binding = new Binding(nameof(Row.Name)), IsReadOnly = true });
        foreach (var c in ShownColumns)
            _grid.Columns.Add(new DataGridTextColumn { Header = c.Header, Binding = new Binding($"[{c.Index}]") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
        _batchField.ItemsSource = ShownColumns.ToList();
        if (_batchField.SelectedIndex < 0 && _batchField.Items.Count > 0) _batchField.SelectedIndex = 0;
        RefreshRows();
    }

    private void RefreshRows()
    {
        string f = _filter?.Text?.Trim() ?? "";
        IEnumerable<Row> rows = AllRows;
        if (_onlySelected?.IsChecked == true) rows = rows.Where(r => _preselected.Contains(r.Index));
        if (f.Length > 0)
            rows = rows.Where(r => r.Name.Contains(f, StringComparison.OrdinalIgnoreCase) || (r.Index + 1).ToString(CultureInfo.InvariantCulture) == f
                || r.Cells.Any(c => c.Contains(f, StringComparison.OrdinalIgnoreCase)));
        if (_sortColumn is { } sc)
            rows = rows.OrderBy(r => TryCell(r.Cells[sc.Index], out var v) && !double.IsNaN(v) ? v : double.PositiveInfinity).ThenBy(r => r.Index);
        _visible.Clear();
        foreach (var r in rows) _visible.Add(r);
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        if (_summary == null) return;
        _summary.Text = ElementTableText.Summary(_visible.Count, AllRows.Count, ShownColumns.Count(), Columns.Count,
            _grid.SelectedItems.Count, AllRows.Sum(r => r.DirtyCount)) + _note;
    }

    /// <summary>The selected rows, or every visible row when none is selected.</summary>
    private List<Row> TargetRows()
    {
        var sel = _grid.SelectedItems.OfType<Row>().ToList();
        return sel.Count > 0 ? _visible.Where(sel.Contains).ToList() : _visible.ToList();
    }

    // ===== Copy / paste =====

    private void CopyToClipboard()
    {
        try
        {
            var sel = _grid.SelectedItems.OfType<Row>().ToList();
            var rows = sel.Count > 1 ? _visible.Where(sel.Contains).ToList() : _visible.ToList();
            var cols = ShownColumns.ToList();
            var sb = new StringBuilder();
            sb.Append(ElementTableText.TsvIdNameHeader);
            foreach (var c in cols) sb.Append('\t').Append(c.Header);
            sb.AppendLine();
            foreach (var r in rows)
            {
                sb.Append(r.Name);
                foreach (var c in cols) sb.Append('\t').Append(r.Cells[c.Index]);
                sb.AppendLine();
            }
            Clipboard.SetText(sb.ToString());
            _owner.SetStatus(ElementTableText.Copied, Theme.Success);
        }
        catch (Exception ex) { MessageBox.Show(this, ElementTableText.CopyFailed(ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void PasteFromClipboard()
    {
        try
        {
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (StagePasteWithPreview(text) == 0)
                MessageBox.Show(this, ElementTableText.NothingToPaste, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ElementTableText.PasteFailed(ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Parses tab-separated text into a pending paste and shows the preview banner; the draft is
    /// untouched until <see cref="ConfirmPendingPaste"/>. A header row is matched to the column
    /// headers (and an ID / name column aligns rows by name); otherwise cells follow the visible
    /// column order, from the first selected row on. Returns the number of rows that will be written.
    /// </summary>
    public int StagePasteWithPreview(string text)
    {
        CancelPendingPaste();
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'))
            .Select(l => l.Split('\t').Select(c => c.Trim()).ToArray()).ToList();
        if (lines.Count == 0) return 0;

        var shown = ShownColumns.ToList();
        var map = new Column?[lines[0].Length];
        int nameCol = -1;
        var matched = new List<string>();
        for (int k = 0; k < lines[0].Length; k++)
        {
            string h = lines[0][k];
            if (h.Length == 0) continue;
            if (ElementTableText.IsIdNameHeader(h)) { nameCol = k; continue; }
            var c = Columns.FirstOrDefault(x => string.Equals(x.Header, h, StringComparison.OrdinalIgnoreCase) || x.RelPath == h);
            if (c != null) { map[k] = c; matched.Add(c.Header); }
        }
        bool header = matched.Count > 0;
        string mapping;
        if (header)
        {
            lines.RemoveAt(0);
            mapping = ElementTableText.HeaderAligned(string.Join(ElementTableText.ListSeparator, matched));
        }
        else
        {
            nameCol = -1;
            int width = lines.Max(l => l.Length);
            // A leading ID / name cell (as this table copies it) is skipped when the rows are one
            // cell wider than the visible columns.
            int skip = width == shown.Count + 1 ? 1 : 0;
            map = new Column?[width];
            for (int k = skip; k < width && k - skip < shown.Count; k++) map[k] = shown[k - skip];
            mapping = ElementTableText.ColumnOrderAligned;
        }

        var targets = _visible.ToList();
        int start = _grid.SelectedItem is Row first ? Math.Max(0, targets.IndexOf(first)) : 0;
        var pending = new List<(Row, int, string)>();
        int rows = 0;
        for (int li = 0; li < lines.Count; li++)
        {
            var cells = lines[li];
            Row? row = null;
            if (nameCol >= 0 && nameCol < cells.Length && cells[nameCol].Length > 0)
                row = AllRows.FirstOrDefault(r => r.Name == cells[nameCol]);
            if (row == null && start + li < targets.Count) row = targets[start + li];
            if (row == null) continue;
            bool any = false;
            for (int k = 0; k < cells.Length && k < map.Length; k++)
            {
                if (map[k] is not { } c || row.Items[c.Index] == null) continue;
                string v = cells[k];
                if (c.IsNumeric)
                {
                    if (!TryCell(v, out double d)) continue;
                    v = double.IsNaN(d) ? "" : Num(d);
                }
                pending.Add((row, c.Index, v));
                any = true;
            }
            if (any) rows++;
        }
        if (pending.Count == 0) return 0;
        _pendingPaste = pending;
        _previewText.Text = ElementTableText.PastePreview(rows, pending.Count, mapping);
        _previewBar.Visibility = Visibility.Visible;
        return rows;
    }

    /// <summary>Writes the pending paste into the draft; returns the cells written.</summary>
    public int ConfirmPendingPaste()
    {
        if (_pendingPaste == null) return 0;
        foreach (var (row, col, v) in _pendingPaste) row[col] = v;
        int n = _pendingPaste.Count;
        CancelPendingPaste();
        _owner.SetStatus(ElementTableText.PasteConfirmed(n), Theme.Primary);
        RefreshRows();
        return n;
    }

    private void CancelPendingPaste()
    {
        _pendingPaste = null;
        _previewBar.Visibility = Visibility.Collapsed;
    }

    // ===== Batch edit and column operations =====

    private void ApplyBatch()
    {
        if (_batchField.SelectedItem is not Column c) return;
        string input = _batchValue.Text.Trim();
        var rows = TargetRows();
        int n = 0;
        if (!c.IsNumeric || _batchOp.SelectedIndex == 0)
        {
            if (c.IsNumeric && !TryCell(input, out _)) return;
            if (c.Kind == ParamKind.Bool)
                input = input == ElementTableText.BoolEnabled || input is "1" or "true" or "True" or "是" or "yes" or "✓" ? "true" : "false";
            foreach (var r in rows) if (r.Items[c.Index] != null) { r[c.Index] = input; n++; }
        }
        else
        {
            if (!TryCell(input, out double k) || double.IsNaN(k)) return;
            n = ApplyArithmetic(c, rows, _batchOp.SelectedIndex == 1 ? v => v + k : v => v * k);
        }
        _note = ElementTableText.BatchApplied(n);
        RefreshRows();
    }

    private static int ApplyArithmetic(Column c, IEnumerable<Row> rows, Func<double, double> f)
    {
        int n = 0;
        foreach (var r in rows)
        {
            if (r.Items[c.Index] == null || !TryCell(r.Cells[c.Index], out double v) || double.IsNaN(v)) continue;
            double nv = f(v);
            r[c.Index] = Num(c.IsInteger ? Math.Round(nv) : nv);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Fills the missing cells of a numeric column by linear interpolation over the row order, from
    /// the nearest filled cells above and below; gaps at either end stay empty. Returns the cells
    /// filled.
    /// </summary>
    public int InterpolateMissingColumn(Column c)
    {
        if (!c.IsNumeric) return 0;
        var rows = _visible.Where(r => r.Items[c.Index] != null).ToList();
        var vals = rows.Select(r => TryCell(r.Cells[c.Index], out double v) ? v : double.NaN).ToArray();
        int n = 0;
        for (int i = 0; i < vals.Length; i++)
        {
            if (!double.IsNaN(vals[i])) continue;
            int lo = i - 1, hi = i + 1;
            while (lo >= 0 && double.IsNaN(vals[lo])) lo--;
            while (hi < vals.Length && double.IsNaN(vals[hi])) hi++;
            if (lo < 0 || hi >= vals.Length) continue;
            double v = vals[lo] + (vals[hi] - vals[lo]) * (i - lo) / (hi - lo);
            rows[i][c.Index] = Num(c.IsInteger ? Math.Round(v) : v);
            n++;
        }
        _note = ElementTableText.Interpolated(n);
        UpdateSummary();
        return n;
    }

    /// <summary>Shows the rows in ascending order of the column and marks rows whose value repeats.
    /// Returns the number of duplicate rows.</summary>
    private int SortAndMarkDuplicates(Column c)
    {
        _sortColumn = c;
        var groups = AllRows.Where(r => TryCell(r.Cells[c.Index], out var v) && !double.IsNaN(v))
            .GroupBy(r => { TryCell(r.Cells[c.Index], out var v); return v; }).ToList();
        foreach (var r in AllRows) r.IsDuplicate = false;
        int dup = 0;
        foreach (var g in groups.Where(g => g.Count() > 1))
            foreach (var r in g) { r.IsDuplicate = true; dup++; }
        foreach (var r in AllRows) r.Changed();
        _note = dup > 0 ? ElementTableText.SortedWithDuplicates(dup) : ElementTableText.SortedNoDuplicates;
        RefreshRows();
        return dup;
    }

    private void FillContextMenu(ContextMenu menu, DependencyObject? source)
    {
        menu.Items.Clear();
        var paste = new MenuItem { Header = ElementTableText.MenuTolerantPaste };
        paste.Click += (_, _) => PasteFromClipboard();
        menu.Items.Add(paste);

        // The column under the pointer, from the clicked cell or header.
        while (source != null && source is not DataGridCell && source is not System.Windows.Controls.Primitives.DataGridColumnHeader)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        var gridCol = (source as DataGridCell)?.Column ?? (source as System.Windows.Controls.Primitives.DataGridColumnHeader)?.Column;
        var col = gridCol == null ? null : ShownColumns.FirstOrDefault(c => Equals(c.Header, gridCol.Header));
        if (col == null || !col.IsNumeric) return;

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = ElementTableText.MenuColumnHeader(col.Header), IsEnabled = false });
        var add = new MenuItem { Header = ElementTableText.MenuAddConstant(col.Header) };
        add.Click += (_, _) => AskArithmetic(col, ElementTableText.AddConstantTitle, ElementTableText.AddConstantPrompt(col.Header), "0", (v, k) => v + k);
        var scale = new MenuItem { Header = ElementTableText.MenuScale(col.Header) };
        scale.Click += (_, _) => AskArithmetic(col, ElementTableText.ScaleTitle, ElementTableText.ScalePrompt(col.Header), "1", (v, k) => v * k);
        var interp = new MenuItem { Header = ElementTableText.MenuInterpolate(col.Header) };
        interp.Click += (_, _) => InterpolateMissingColumn(col);
        var sort = new MenuItem { Header = ElementTableText.MenuSort(col.Header) };
        sort.Click += (_, _) => SortAndMarkDuplicates(col);
        menu.Items.Add(add);
        menu.Items.Add(scale);
        menu.Items.Add(interp);
        menu.Items.Add(sort);
        menu.Items.Add(new Separator());
        var smart = new MenuItem { Header = ElementTableText.MenuSmartPaste };
        smart.Click += (_, _) => PasteFromClipboard();
        menu.Items.Add(smart);
    }

    private void AskArithmetic(Column c, string title, string prompt, string seed, Func<double, double, double> f)
    {
        var dlg = new InputDialog(title, prompt, seed) { Owner = this };
        if (dlg.ShowDialog() != true || !TryCell(dlg.Value, out double k) || double.IsNaN(k)) return;
        _note = ElementTableText.BatchApplied(ApplyArithmetic(c, TargetRows(), v => f(v, k)));
        RefreshRows();
    }

    // ===== Commit =====

    private void DiscardEdits()
    {
        CancelPendingPaste();
        foreach (var r in AllRows)
            for (int i = 0; i < r.Cells.Length; i++) r[i] = r.Original[i];
        _note = "";
        RefreshRows();
    }

    /// <summary>
    /// Writes every changed draft cell to its parameter inside one batch, so a single Ctrl+Z undoes
    /// the whole table edit. Returns the number of fields updated.
    /// </summary>
    public int CommitChanges()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        int n = 0;
        using (_owner.BatchEdit(ElementTableText.UndoStep(_element)))
        {
            foreach (var r in AllRows)
            {
                for (int i = 0; i < r.Cells.Length; i++)
                {
                    var p = r.Items[i];
                    string v = r.Cells[i];
                    if (p == null || v == r.Original[i]) continue;
                    switch (p.Kind)
                    {
                        case ParamKind.Number or ParamKind.Integer:
                            if (!TryCell(v, out double d)) continue;
                            p.Number = double.IsNaN(d) ? null : UiUnits.ToSi(d, p.Unit, p.IsInteger);
                            break;
                        case ParamKind.Bool:
                            p.BoolValue = v.Trim() is "true" or "True" or "1" or "是" or "yes" or "✓";
                            break;
                        case ParamKind.Choice:
                            var choice = p.Choices.FirstOrDefault(ch => ch.Value == v.Trim() || ch.Label == v.Trim());
                            if (choice == null) continue;
                            p.Selected = choice;
                            break;
                        default:
                            p.Text = v;
                            break;
                    }
                    r.Original[i] = CellText(p);
                    r.Cells[i] = r.Original[i];
                    n++;
                }
                r.Changed();
            }
        }
        UpdateSummary();
        return n;
    }
}
