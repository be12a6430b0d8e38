/*
 * Builds two engineering cards for the main window and keeps them in step with the current slope
 * selection. The slope filter card holds minimum slip depth and volume sliders with numeric boxes,
 * an SWCC pin toggle and a collapse chevron. The SWCC chart card holds a soil texture combo, an
 * apply button, a parameter summary and a mini chart. SyncEngineeringWidgetsWithContext resolves
 * the active slope through ResolveActiveSlopeIndex and reads the depth and volume parameters. It
 * writes them into the controls while _syncingFilterCard is raised, forwards them to the section
 * view and decides whether the chart card is shown. Both builders must run before sync has any
 * effect, because sync skips each card whose fields are still null.
 */
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using HydroStudio.Services;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates the slope filter card and assigns the pin toggle, badge, slider and box fields that
    /// sync later reads and writes. The card starts collapsed and becomes visible only when sync
    /// finds a slope context.
    /// </summary>
    private Border BuildSlopeFilterCardControl()
    {
        var card = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Color.FromArgb(0x2A, 0xFF, 0xB3, 0x00)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x91, 0xEF, 0x6C, 0x00)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(8, 2, 8, 4),
        };

        var stack = new StackPanel();

        // ---- Header: SWCC pin toggle, collapse chevron, title + target badge ----
        var headDock = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        // Clicking sets the manual pin, but sync then overwrites IsChecked with whether the chart
        // is shown for any reason. The toggle therefore mirrors visibility rather than only the
        // pin.
        _toggleSwccPinBtn = new ToggleButton
        {
            Content = ParamOpsText.SwccToggle,
            Padding = new Thickness(6, 1, 6, 1),
            FontSize = 11,
            ToolTip = ParamOpsText.SwccToggleTip,
        };
        _toggleSwccPinBtn.Click += (_, _) =>
        {
            // The pin must be stored before the sync call below, so that the visibility decision
            // sees the new value.
            _swccManualPinned = _toggleSwccPinBtn?.IsChecked == true;
            // The section view is redrawn only when the working document is a JSON object.
            if (WorkingJson() is System.Text.Json.Nodes.JsonObject)
                Section?.InvalidateVisual();
            // Re-running sync shows or hides the chart card at once and resets this toggle's
            // checked state.
            SyncEngineeringWidgetsWithContext();
        };
        DockPanel.SetDock(_toggleSwccPinBtn, Dock.Right);
        headDock.Children.Add(_toggleSwccPinBtn);
        // Restore collapse state from saved settings. Skipped in automated
        // runs (snapshot / selftest / UX test dirs set) to keep them
        // deterministic regardless of local settings.
        if (_snapshotDir is null && _selftestDir is null && _uxTestDir is null)
        {
            // The setting is stored as the string "1" or "0". A missing or non-string value leaves
            // the current collapse state unchanged.
            var saved = LoadSettings()["slope_filter_collapsed"] as System.Text.Json.Nodes.JsonValue;
            if (saved is not null && saved.TryGetValue<string>(out var v))
            {
                _slopeFilterCollapsed = v == "1";
            }
        }
        // Checked means expanded. The chevron shows ▸ when collapsed and ▾ when expanded, and the
        // click handler below keeps both in step.
        var collapseBtn = new ToggleButton
        {
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            IsChecked = !_slopeFilterCollapsed,
            Content = _slopeFilterCollapsed ? "▸" : "▾",
            ToolTip = ParamOpsText.SlopeFilterCollapseTip,
        };
        // This is the initial accessible name. The click handler and the language refresh later
        // switch it between the collapse and expand texts.
        AutomationProperties.SetName(collapseBtn, ParamOpsText.SlopeFilterCollapseTip);
        DockPanel.SetDock(collapseBtn, Dock.Left);
        headDock.Children.Add(collapseBtn);
        var titlePanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleTxt = new TextBlock
        {
            Text = ParamOpsText.SlopeFilterTitle,
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00)),
            TextWrapping = TextWrapping.Wrap,
        };
        // Sync fills this badge with the slope's element id, or with a numbered slope label when
        // there is no id.
        _slopeFilterTargetBadge = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(6, 1, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        _slopeFilterTargetBadge.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        titlePanel.Children.Add(titleTxt);
        titlePanel.Children.Add(_slopeFilterTargetBadge);
        headDock.Children.Add(titlePanel);
        stack.Children.Add(headDock);

        // ---- Depth row: † label + slider + numeric box ----
        var rowDepth = new Grid { Margin = new Thickness(0, 1, 0, 3) };
        // The label column is fixed at 112, the slider takes the remaining width, and the box
        // column is fixed at 68.
        rowDepth.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        rowDepth.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowDepth.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        var lblD = new TextBlock
        {
            Text = ParamOpsText.MinDepthLabel,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        lblD.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        Grid.SetColumn(lblD, 0);
        rowDepth.Children.Add(lblD);

        // The default range is 0 to 5 m in 0.05 steps. Sync raises Maximum to the ceiling of a
        // larger stored depth, so 6.3 gives a maximum of 7.
        _minDepthSlider = new Slider
        {
            Minimum = 0,
            Maximum = 5,
            TickFrequency = 0.05,
            SmallChange = 0.05,
            LargeChange = 0.25,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 6, 0),
            ToolTip = ParamOpsText.MinDepthTip,
        };
        // Sync raises _syncingFilterCard while it writes Value, so this handler also fires during
        // programmatic updates, with that flag set.
        _minDepthSlider.ValueChanged += OnSlopeFilterDepthSliderChanged;
        Grid.SetColumn(_minDepthSlider, 1);
        rowDepth.Children.Add(_minDepthSlider);

        var depthBoxDock = new DockPanel();
        var depthUnit = new TextBlock
        {
            Text = "m",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0),
        };
        depthUnit.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        DockPanel.SetDock(depthUnit, Dock.Right);
        depthBoxDock.Children.Add(depthUnit);
        // The initial "0.50" matches sync's depth fallback of 0.5 and its "0.00" invariant-culture
        // format.
        _minDepthBox = new TextBox
        {
            Text = "0.50",
            FontSize = 11.5,
            Padding = new Thickness(4, 1, 4, 1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The numeric boxes commit through the card's handlers, which also mark Enter handled.
        var panel = new SlopeFilterPanel { owner = this };
        // A single SlopeFilterPanel instance owns the commit handlers for both boxes. Each box
        // commits on losing focus or through its key handler.
        _minDepthBox.LostFocus += panel.OnMinDepthCommit;
        _minDepthBox.KeyDown += panel.OnMinDepthKeyDown;
        depthBoxDock.Children.Add(_minDepthBox);
        Grid.SetColumn(depthBoxDock, 2);
        rowDepth.Children.Add(depthBoxDock);
        stack.Children.Add(rowDepth);

        // ---- Volume row: ν label + slider + numeric box ----

        // Layout proportions mirror the depth row above (112 / * / 68), so
        // the two controls read as a coherent pair.
        var rowVol = new Grid { Margin = new Thickness(0, 1, 0, 0) };
        rowVol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        rowVol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowVol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        var lblV = new TextBlock
        {
            Text = ParamOpsText.MinVolumeLabel,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        lblV.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        Grid.SetColumn(lblV, 0);
        rowVol.Children.Add(lblV);

        // The range is 0 to 25 m³ in 0.5 steps. Like the depth slider, sync widens Maximum to the
        // ceiling of a larger stored value.
        _minVolumeSlider = new Slider
        {
            Minimum = 0,
            Maximum = 25,
            TickFrequency = 0.5,
            SmallChange = 0.5,
            LargeChange = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 6, 0),
            ToolTip = ParamOpsText.MinVolumeTip,
        };
        _minVolumeSlider.ValueChanged += OnSlopeFilterVolumeSliderChanged;
        Grid.SetColumn(_minVolumeSlider, 1);
        rowVol.Children.Add(_minVolumeSlider);

        var volBoxDock = new DockPanel();
        var volUnit = new TextBlock
        {
            Text = "m³",
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
        };
        volUnit.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        DockPanel.SetDock(volUnit, Dock.Right);
        volBoxDock.Children.Add(volUnit);
        // The initial "0.0" matches sync's volume fallback of 0.0 and its "0.0" format.
        _minVolumeBox = new TextBox
        {
            Text = "0.0",
            FontSize = 11.5,
            Padding = new Thickness(4, 1, 4, 1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _minVolumeBox.LostFocus += panel.OnMinVolumeCommit;
        _minVolumeBox.KeyDown += panel.OnMinVolumeKeyDown;
        volBoxDock.Children.Add(_minVolumeBox);
        Grid.SetColumn(volBoxDock, 2);
        rowVol.Children.Add(volBoxDock);
        stack.Children.Add(rowVol);

        // Wire collapse button after all rows are built.
        collapseBtn.Click += (_, _) =>
        {
            // An unchecked or null state counts as collapsed.
            _slopeFilterCollapsed = collapseBtn.IsChecked != true;
            AutomationProperties.SetName(collapseBtn, _slopeFilterCollapsed
                ? ParamOpsText.SlopeFilterExpandTip
                : ParamOpsText.SlopeFilterCollapseTip);
            ApplySlopeFilterCollapse();
        };
        // Runs once at build time so the restored state takes effect. Outside automated runs this
        // also writes the setting back.
        ApplySlopeFilterCollapse();
        // Only the two rows are hidden, so the header with the chevron and pin toggle stays
        // reachable while collapsed.
        void ApplySlopeFilterCollapse()
        {
            collapseBtn.Content = _slopeFilterCollapsed ? "▸" : "▾";
            rowDepth.Visibility = rowVol.Visibility = _slopeFilterCollapsed ? Visibility.Collapsed : Visibility.Visible;
            if (_snapshotDir is null && _selftestDir is null && _uxTestDir is null)
                SaveSetting("slope_filter_collapsed", _slopeFilterCollapsed ? "1" : "0");
        }

        card.Child = stack;
        // On a language change every label and tooltip is re-read. The accessible name follows
        // IsChecked: expanded gets the collapse text, collapsed gets the expand text.
        RegisterParamOpsLanguageRefresh(() =>
        {
            titleTxt.Text = ParamOpsText.SlopeFilterTitle;
            collapseBtn.ToolTip = ParamOpsText.SlopeFilterCollapseTip;
            AutomationProperties.SetName(collapseBtn, collapseBtn.IsChecked == true
                ? ParamOpsText.SlopeFilterCollapseTip
                : ParamOpsText.SlopeFilterExpandTip);
            lblD.Text = ParamOpsText.MinDepthLabel;
            lblV.Text = ParamOpsText.MinVolumeLabel;
            _minDepthSlider.ToolTip = ParamOpsText.MinDepthTip;
            _minVolumeSlider.ToolTip = ParamOpsText.MinVolumeTip;
            _toggleSwccPinBtn.Content = ParamOpsText.SwccToggle;
            _toggleSwccPinBtn.ToolTip = ParamOpsText.SwccToggleTip;
        });
        return card;
    }

    /// <summary>
    /// Creates the SWCC chart card. It starts collapsed and takes its background and border from
    /// the theme's Surface and Line resources.
    /// </summary>
    private Border BuildSwccChartCardControl()
    {
        var card = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(10, 7, 10, 8),
            Margin = new Thickness(8, 2, 8, 4),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var outer = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        var applyBtn = new Button
        {
            Content = ParamOpsText.SwccApplyButton,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 11,
            ToolTip = ParamOpsText.SwccApplyTip,
        };
        // The apply button copies the texture selected in the combo into the parameters through
        // ApplySelectedUsdaTextureToParams.
        applyBtn.Click += (_, _) => ApplySelectedUsdaTextureToParams();
        DockPanel.SetDock(applyBtn, Dock.Right);
        head.Children.Add(applyBtn);
        var titleTxt = new TextBlock
        {
            Text = ParamOpsText.SwccTitle,
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        titleTxt.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
        DockPanel.SetDock(titleTxt, Dock.Left);
        head.Children.Add(titleTxt);
        _swccTextureCombo = new ComboBox
        {
            FontSize = 11.5,
            Padding = new Thickness(6, 2, 6, 2),
            ToolTip = ParamOpsText.SwccComboTip,
        };
        // Each catalog soil becomes an item tagged with its key. A final item tagged "__custom__"
        // follows the catalog entries.
        foreach (var tex in UsdaSoilCatalog.All)
        {
            _swccTextureCombo.Items.Add(new ComboBoxItem
            {
                Content = ParamOpsText.SoilName(tex),
                Tag = tex.Key,
            });
        }
        _swccTextureCombo.Items.Add(new ComboBoxItem { Content = ParamOpsText.SwccCustomItem, Tag = "__custom__" });
        // Index 3 selects the fourth entry of UsdaSoilCatalog.All. It is set before
        // SelectionChanged is hooked, so this initial choice does not reach
        // OnSwccTextureComboChanged.
        _swccTextureCombo.SelectedIndex = 3;
        _swccTextureCombo.SelectionChanged += OnSwccTextureComboChanged;
        head.Children.Add(_swccTextureCombo);
        outer.Children.Add(head);
        _swccParamSummaryTxt = new TextBlock
        {
            FontSize = 10.8,
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        };
        _swccParamSummaryTxt.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        outer.Children.Add(_swccParamSummaryTxt);
        // The chart is drawn later by RefreshSwccChartFromParams during sync.
        _swccChart = new SwccMiniChartControl();
        outer.Children.Add(_swccChart);
        card.Child = outer;
        RegisterParamOpsLanguageRefresh(() =>
        {
            applyBtn.Content = ParamOpsText.SwccApplyButton;
            applyBtn.ToolTip = ParamOpsText.SwccApplyTip;
            titleTxt.Text = ParamOpsText.SwccTitle;
            // Nothing past the fixed header texts is relabeled while the combo is null.
            if (_swccTextureCombo is null) return;
            _swccTextureCombo.ToolTip = ParamOpsText.SwccComboTip;
            foreach (var item in _swccTextureCombo.Items.OfType<ComboBoxItem>())
            {
                // Items are relabeled by their key. A key the catalog no longer knows keeps its
                // old label.
                if (item.Tag is string key)
                    item.Content = key == "__custom__"
                        ? ParamOpsText.SwccCustomItem
                        : UsdaSoilCatalog.Lookup(key) is { } tex ? ParamOpsText.SoilName(tex) : item.Content;
            }
        });
        return card;
    }

    /// <summary>
    /// Returns the slope index from three sources, tried in order: the selection prefix, the
    /// SlopeBox row, and a default of slope 0. It returns -1 when none applies. For example, a
    /// prefix of "swc.slopes.2.search" yields 2.
    /// </summary>
    private int ResolveActiveSlopeIndex()
    {
        if (!string.IsNullOrEmpty(_selPrefix))
        {
            var m = System.Text.RegularExpressions.Regex.Match(_selPrefix, @"^swc\.slopes\.(\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var si))
                return si;
        }

        // With results loaded, the row index maps straight to _slopes. Without results, the row
        // indexes _draftEntries and the slope number is parsed from that entry's path.
        if (SlopeBox is not null && SlopeBox.SelectedIndex >= 0)
        {
            var idx = SlopeBox.SelectedIndex;
            if (_results is not null && idx < _slopes.Count) return idx;
            if (_results is null && idx < _draftEntries.Count)
            {
                // A draft at row 0 with path "swc.slopes.4.search" returns 4, not 0.
                var dm = System.Text.RegularExpressions.Regex.Match(_draftEntries[idx].Path, @"^swc\.slopes\.(\d+)");
                if (dm.Success && int.TryParse(dm.Groups[1].Value, out var di))
                    return di;
            }
        }

        // Falls back to slope 0 when slope 0 parameters exist and the user is in the swc section
        // or has typed "slope" (any case) or the Chinese term into the parameter filter.
        if (_allParams.Any(p => p.Path.StartsWith("swc.slopes.0.", StringComparison.Ordinal))
            && (_section == "swc"
                || (ParamFilter?.Text.Contains("slope", StringComparison.OrdinalIgnoreCase) == true)
                || (ParamFilter?.Text.Contains("邊坡", StringComparison.Ordinal) == true)))
        {
            return 0;
        }

        return -1;
    }

    /// <summary>
    /// Takes the min_depth_m parameter first and the min_slip_depth_m parameter only when the first
    /// is absent. Both must be of kind Number, and a negative index gives null.
    /// </summary>
    private ParamItem? FindSlopeMinDepthItem(int slopeIdx)
    {
        if (slopeIdx < 0) return null;
        return _allParams.FirstOrDefault(p =>
            p.Path == $"swc.slopes.{slopeIdx}.search.min_depth_m" && p.Kind == ParamKind.Number)
            ?? _allParams.FirstOrDefault(p =>
                p.Path == $"swc.slopes.{slopeIdx}.search.min_slip_depth_m" && p.Kind == ParamKind.Number);
    }

    /// <summary>
    /// Unlike the depth lookup, either volume name is accepted in one pass, so whichever appears
    /// first in _allParams wins.
    /// </summary>
    private ParamItem? FindSlopeMinVolumeItem(int slopeIdx)
    {
        if (slopeIdx < 0) return null;
        return _allParams.FirstOrDefault(p =>
            (p.Path == $"swc.slopes.{slopeIdx}.search.min_volume_m3"
             || p.Path == $"swc.slopes.{slopeIdx}.search.min_slip_volume_m3")
            && p.Kind == ParamKind.Number);
    }

    /// <summary>
    /// Recomputes the active slope, updates the filter card, section band and chart card, and is
    /// called after selection, filter or parameter changes. changedPath only helps resolve the
    /// slope and is passed on to the chart refresh.
    /// </summary>
    internal void SyncEngineeringWidgetsWithContext(string? changedPath = null)
    {
        var slopeIdx = ResolveActiveSlopeIndex();
        var hasSlopesTemplate = _allParams.Any(p => p.Path.StartsWith("swc.slopes.", StringComparison.Ordinal));
        // When nothing selects a slope, an edit to a slope path still targets it. For example,
        // "swc.slopes.1.search.min_depth_m" gives slope 1.
        if (slopeIdx < 0 && hasSlopesTemplate && changedPath is not null)
        {
            var m = System.Text.RegularExpressions.Regex.Match(changedPath, @"^swc\.slopes\.(\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var pi))
                slopeIdx = pi;
        }

        // Stored even when it is -1, meaning no slope context.
        _activeSlopeWidgetIndex = slopeIdx;
        var inSlopeContext = slopeIdx >= 0 && hasSlopesTemplate;

        if (_slopeFilterCard is not null && _minDepthSlider is not null
            && _minDepthBox is not null && _minVolumeSlider is not null
            && _minVolumeBox is not null)
        {
            var showFilters = inSlopeContext;
            _slopeFilterCard.Visibility = showFilters ? Visibility.Visible : Visibility.Collapsed;
            if (showFilters)
            {
                var depthItem = FindSlopeMinDepthItem(slopeIdx);
                var volumeItem = FindSlopeMinVolumeItem(slopeIdx);
                // The depth falls back from the current value to the parameter default and then to
                // 0.5.
                var depth = depthItem?.Number ?? depthItem?.DefaultNumber ?? 0.5;
                // When no volume parameter exists, the value cached per slope in
                // _slopeMinVolumeCache is used, or 0 when the cache has none.
                var volume = volumeItem is null
                    ? (_slopeMinVolumeCache.TryGetValue(slopeIdx, out var cachedVol) ? cachedVol : 0.0)
                    : volumeItem.Number ?? volumeItem.DefaultNumber ?? 0.0;

                // The badge shows the slope's element id, or a localized one-based slope number,
                // so index 0 reads as slope 1.
                var og = ParamBuilder.ElementId(WorkingJson(), $"swc.slopes.{slopeIdx}") ?? ParamOpsText.SlopeNumber(slopeIdx + 1);
                if (_slopeFilterTargetBadge is not null)
                {
                    _slopeFilterTargetBadge.Text = "· " + og;
                    _slopeFilterTargetBadge.ToolTip = og;
                }

                // The flag marks programmatic writes, and the finally block clears it even if an
                // assignment throws.
                _syncingFilterCard = true;
                try
                {
                    // The slider grows to fit a larger value, so a depth of 7.2 with a maximum of
                    // 5 gives a maximum of 8. The clamp then only lifts values below Minimum, such
                    // as a negative depth, up to 0.
                    if (depth > _minDepthSlider.Maximum)
                        _minDepthSlider.Maximum = Math.Ceiling(depth);
                    _minDepthSlider.Value = Math.Clamp(depth, _minDepthSlider.Minimum, _minDepthSlider.Maximum);
                    // Box text is not overwritten while the user is typing in it. The slider still
                    // updates.
                    if (!_minDepthBox.IsKeyboardFocusWithin)
                        _minDepthBox.Text = depth.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                    if (volume > _minVolumeSlider.Maximum)
                        _minVolumeSlider.Maximum = Math.Ceiling(volume);
                    _minVolumeSlider.Value = Math.Clamp(volume, _minVolumeSlider.Minimum, _minVolumeSlider.Maximum);
                    if (!_minVolumeBox.IsKeyboardFocusWithin)
                        _minVolumeBox.Text = volume.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                }
                finally
                {
                    _syncingFilterCard = false;
                }

                // The section receives the raw values, not the clamped slider values.
                Section?.SetSlipFilterBand(depth, volume);
            }
            else if (!hasSlopesTemplate)
            {
                // The band is cleared only when the document has no slopes at all. With slopes but
                // no active one, the last band is left in place.
                Section?.SetSlipFilterBand(0, 0);
            }
        }

        // The chart logic runs only once the SWCC card and all of its fields are built.
        if (_swccChartCard is null || _swccChart is null || _swccTextureCombo is null || _swccParamSummaryTxt is null)
            return;

        // English keywords are matched case-insensitively and Chinese keywords ordinally, across
        // both the parameter filter and the element field filter.
        var gatherText = (ParamFilter?.Text ?? "") + " " + (_elementFieldFilter ?? "");
        var swccUserContext =
            gatherText.Contains("seepage", StringComparison.OrdinalIgnoreCase)
            || gatherText.Contains("infiltration", StringComparison.OrdinalIgnoreCase)
            || gatherText.Contains("texture", StringComparison.OrdinalIgnoreCase)
            || gatherText.Contains("theta", StringComparison.OrdinalIgnoreCase)
            || gatherText.Contains("vg_n", StringComparison.OrdinalIgnoreCase)
            || gatherText.Contains("滲流", StringComparison.Ordinal)
            || gatherText.Contains("入滲", StringComparison.Ordinal)
            || gatherText.Contains("質地", StringComparison.Ordinal)
            || gatherText.Contains("非飽和", StringComparison.Ordinal);
        var seepageSelectionContext =
            !string.IsNullOrEmpty(_selPrefix)
            && (_selPrefix.Contains("seepage_fem", StringComparison.Ordinal)
                || _selPrefix.Contains("infiltration", StringComparison.Ordinal));
        // Counts only seepage or infiltration parameters of the active slope that are present in
        // the file or changed by the user.
        var hasSwccParamsThisSlope = slopeIdx >= 0
            && _allParams.Any(p => p.Path.StartsWith($"swc.slopes.{slopeIdx}.", StringComparison.Ordinal)
                && (p.Path.Contains(".seepage_fem.", StringComparison.Ordinal)
                    || p.Path.Contains(".infiltration.", StringComparison.Ordinal))
                && (p.InFile || p.IsChanged));
        // Any one trigger is enough: the manual pin, a seepage or infiltration selection, a
        // keyword in the filters, or seepage parameters on this slope.
        var showSwccChart = _swccManualPinned || seepageSelectionContext || swccUserContext
            || hasSwccParamsThisSlope;

        _swccChartCard.Visibility = showSwccChart
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The toggle is set from the final visibility, so it can read as checked without a manual
        // pin. Clicking it then re-derives the pin from this state.
        if (_toggleSwccPinBtn is not null)
            _toggleSwccPinBtn.IsChecked = showSwccChart;

        // When no slope is resolved, the chart is drawn for slope 0.
        if (showSwccChart)
            RefreshSwccChartFromParams(slopeIdx >= 0 ? slopeIdx : 0, changedPath);
    }
}
