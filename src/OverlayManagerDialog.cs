/*
 * Shows the map's overlays as one editable grid row each, where the user can toggle visibility,
 * set opacity, pick a label field, reorder and remove them. The row controls change the overlay
 * objects directly and then call Changed to repaint the map. Move and Remove change the map's
 * Overlays list and then rebuild every row with Build, because each row's handlers hold a fixed
 * list index.
 */
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

internal sealed class OverlayManagerDialog : Window
{
    private readonly MapView _map;
    private readonly StackPanel _rows = new();

    public OverlayManagerDialog(MapView map)
    {
        _map = map;
        Title = UiI18n.Pick("疊圖管理", "Overlay Manager", "重ね合わせレイヤーの管理");
        Width = 720; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(new TextBlock
        {
            Text = UiI18n.Pick("清單下方之疊圖繪於上層。Shapefile 可選擇標註欄位（字高依圖徵大小，放大後顯示）。", "Overlays lower in the list are drawn on top. For shapefiles you can choose a label field (text height follows feature size and appears when zoomed in).", "一覧の下にあるレイヤーほど上に描画されます。シェープファイルはラベル項目を選択できます（文字高さは図形の大きさに応じ、拡大時に表示）。"),
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
        });
        root.Children.Add(_rows);
        var close = new Button { Content = UiI18n.Pick("關閉", "Close", "閉じる"), IsDefault = true, IsCancel = true, Width = 84, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
        Content = root; Build();
    }

    /// <summary>疊圖列數。</summary>
    internal int RowCount => _map.Overlays.Count == 0 ? 0 : _rows.Children.Count;

    /// <summary>
    /// Edits are made in place on the shared overlay objects, so the map only needs to be redrawn.
    /// </summary>
    private void Changed() => _map.InvalidateVisual();

    /// <summary>
    /// Throws away all rows and recreates them from the current Overlays order. It must run after
    /// any reorder or removal, or the captured indices would point at the wrong overlays.
    /// </summary>
    private void Build()
    {
        _rows.Children.Clear();
        if (_map.Overlays.Count == 0)
        {
            // With no overlays, the only child is this placeholder, and RowCount reports 0 instead
            // of counting it.
            _rows.Children.Add(new TextBlock { Text = UiI18n.Pick("（無疊圖）", "(no overlays)", "（レイヤーなし）"), Foreground = Theme.Muted });
            return;
        }
        for (int i = 0; i < _map.Overlays.Count; i++)
        {
            var o = _map.Overlays[i];
            // A per-iteration copy of the index, because the lambdas below would otherwise all see
            // the loop's final value, Overlays.Count.
            int idx = i;
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // Seven columns: the name fills the rest of the width, then slider 130, percent 44,
            // label field 150, the two arrows 30 each and Remove 56.
            foreach (var w in new GridLength[] { new(1, GridUnitType.Star), new(130), new(44), new(150), new(30), new(30), new(56) })
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

            var cb = new CheckBox { Content = o.Name, IsChecked = o.Visible, VerticalAlignment = VerticalAlignment.Center, ToolTip = o.Note ?? o.Name };
            cb.Checked += (_, _) => { o.Visible = true; Changed(); };
            cb.Unchecked += (_, _) => { o.Visible = false; Changed(); };
            g.Children.Add(cb);

            // Opacity is shown as a whole percent, so 0.854 becomes "85%".
            var pct = new TextBlock { Text = $"{o.Opacity * 100:0}%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            // The minimum of 0.1 keeps the slider from making an overlay fully transparent.
            var slider = new Slider { Minimum = 0.1, Maximum = 1, Value = o.Opacity, VerticalAlignment = VerticalAlignment.Center, ToolTip = UiI18n.Pick("不透明度", "Opacity", "不透明度") };
            slider.ValueChanged += (_, e) => { o.Opacity = e.NewValue; pct.Text = $"{e.NewValue * 100:0}%"; Changed(); };
            Grid.SetColumn(slider, 1); Grid.SetColumn(pct, 2);
            g.Children.Add(slider); g.Children.Add(pct);

            if (o.Fields.Length > 0)
            {
                var fields = new ComboBox { Margin = new Thickness(6, 0, 6, 0), ToolTip = UiI18n.Pick("標註欄位", "Label field", "ラベル項目") };
                fields.Items.Add(UiI18n.Pick("（不標註）", "(no labels)", "（ラベルなし）"));
                foreach (var f in o.Fields) fields.Items.Add(f);
                // Entry 0 is the "no labels" item, so the field index is shifted by one. A
                // LabelField of -1 selects entry 0, and a LabelField of 2 selects entry 3.
                fields.SelectedIndex = o.LabelField + 1;
                // Reverses the shift, so choosing entry 0 stores -1. The labels are then
                // re-applied before the repaint.
                fields.SelectionChanged += (_, _) => { o.LabelField = fields.SelectedIndex - 1; o.ApplyLabelField(); Changed(); };
                Grid.SetColumn(fields, 3);
                g.Children.Add(fields);
            }
            else if (o.Labels.Count > 0)
            {
                // An overlay with no fields but with labels only shows how many labels it has.
                var lbl = new TextBlock
                {
                    Text = UiI18n.Pick($"{o.Labels.Count} 個文字", $"{o.Labels.Count} labels", $"{o.Labels.Count} 件のラベル"), Foreground = Theme.Muted,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
                };
                Grid.SetColumn(lbl, 3); g.Children.Add(lbl);
            }

            // The up button is disabled on the first row and the down button on the last. Move
            // checks the bounds again anyway.
            var up = new Button { Content = "↑", ToolTip = UiI18n.Pick("往下層（先繪）", "Move down (drawn earlier)", "下の層へ（先に描画）"), IsEnabled = idx > 0, Margin = new Thickness(2, 0, 2, 0) };
            up.Click += (_, _) => Move(idx, idx - 1);
            var dn = new Button { Content = "↓", ToolTip = UiI18n.Pick("往上層（後繪）", "Move up (drawn later)", "上の層へ（後に描画）"), IsEnabled = idx < _map.Overlays.Count - 1, Margin = new Thickness(2, 0, 2, 0) };
            dn.Click += (_, _) => Move(idx, idx + 1);
            var rm = new Button { Content = UiI18n.Pick("移除", "Remove", "削除"), Margin = new Thickness(4, 0, 0, 0) };
            rm.Click += (_, _) => Remove(idx);
            Grid.SetColumn(up, 4); Grid.SetColumn(dn, 5); Grid.SetColumn(rm, 6);
            g.Children.Add(up); g.Children.Add(dn); g.Children.Add(rm);
            _rows.Children.Add(g);
        }
    }

    internal void Move(int from, int to)
    {
        // Indices out of range are ignored without any change, redraw or error.
        if (from < 0 || to < 0 || from >= _map.Overlays.Count || to >= _map.Overlays.Count) return;
        (_map.Overlays[from], _map.Overlays[to]) = (_map.Overlays[to], _map.Overlays[from]);
        // Rebuilds the rows before repainting, so the captured indices match the new order.
        Build(); Changed();
    }

    internal void Remove(int idx)
    {
        // An invalid index does nothing. A valid one shifts the later overlays down, which is why
        // all rows are rebuilt.
        if (idx < 0 || idx >= _map.Overlays.Count) return;
        _map.Overlays.RemoveAt(idx);
        Build(); Changed();
    }
}
