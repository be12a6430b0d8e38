/*
 * Hosts a panel where up to three computed design scenarios are pinned and compared in a bar chart
 * and a table, and a Markdown comparison can be sent to the report. Pinning asks the host through
 * SnapshotSourceProvider for the current results, checks and working tree, turns them into a
 * snapshot with ScenarioAndTornadoEngine.ExtractSnapshot and appends it to _pinned; once three are
 * held, each further pin overwrites the third. Every change to _pinned goes through
 * RebuildComparisonUi, which pushes the list to the canvas and rebuilds the table from scratch,
 * treating the first snapshot as the baseline for carbon comparison. The report button converts
 * the list to Markdown and raises InsertReportSectionRequested.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 方案永久記錄決策中心：表格、視覺長條圖與 Markdown 報告插入。
/// </summary>
public sealed class ScenarioPinDecisionBoard : Border
{
    /// <summary>
    /// Holds the comparison Grid; emptied and refilled on every rebuild.
    /// </summary>
    private readonly StackPanel _tableHost;
    private readonly ScenarioBarComparisonCanvas _barCanvas;
    private readonly TextBlock _statusHint;
    private readonly TextBox _nameInput;
    private readonly TextBlock _titleBlock;
    private readonly Button _pinButton;
    private readonly Button _insertReportButton;
    private readonly Button _clearButton;
    /// <summary>
    /// Set by the first rebuild; RefreshUiLanguage uses it to choose between rebuilding the table
    /// in the new language and restoring the initial hint.
    /// </summary>
    private bool _hasRebuilt;

    /// <summary>主視窗餵入目前已驗證的試算快照：(求解 JSON, 檢核列, 工程工作樹 JSON)。</summary>
    public event Func<(JsonElement? results, IReadOnlyList<CheckRow> checks, JsonNode? work)>? SnapshotSourceProvider;

    /// <summary>
    /// Raised only with non-blank Markdown from RequestInsertToReport.
    /// </summary>
    public event Action<string>? InsertReportSectionRequested;

    /// <summary>
    /// Returns the backing list itself behind a read-only interface, so callers see later pins and
    /// clears.
    /// </summary>
    public IReadOnlyList<PinnedScenarioSnapshot> PinnedSnapshots => _pinned;

    private readonly List<PinnedScenarioSnapshot> _pinned = new();

    public ScenarioPinDecisionBoard()
    {
        CornerRadius = new CornerRadius(10);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(14, 12, 14, 12);
        Margin = new Thickness(0, 0, 0, 12);
        // Resource references resolve the "Surface" and "Line" keys dynamically, so a theme change
        // recolours the border without rebuilding it.
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "Line");

        var panel = new StackPanel();
        var header = new WrapPanel { Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            Text = ScenarioPinText.BoardTitle,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 4),
        };
        _titleBlock = title;
        title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        header.Children.Add(title);

        _nameInput = new TextBox
        {
            Width = 150,
            FontSize = 12,
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(0, 0, 6, 4),
            ToolTip = ScenarioPinText.NameInputTip,
        };
        header.Children.Add(_nameInput);

        var pinBtn = new Button
        {
            Content = ScenarioPinText.PinButton,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(11, 4, 11, 4),
            Margin = new Thickness(0, 0, 6, 4),
            Cursor = Cursors.Hand,
        };
        _pinButton = pinBtn;
        // No override name is passed, so the text typed in the name box is used.
        pinBtn.Click += (_, _) => PinCurrentFromProvider();
        header.Children.Add(pinBtn);

        var insertBtn = new Button
        {
            Content = ScenarioPinText.InsertReportButton,
            Padding = new Thickness(11, 4, 11, 4),
            Margin = new Thickness(0, 0, 6, 4),
            Cursor = Cursors.Hand,
        };
        _insertReportButton = insertBtn;
        insertBtn.Click += (_, _) => RequestInsertToReport();
        header.Children.Add(insertBtn);

        var clearBtn = new Button
        {
            Content = ScenarioPinText.ClearButton,
            Padding = new Thickness(9, 4, 9, 4),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = Cursors.Hand,
        };
        _clearButton = clearBtn;
        clearBtn.Click += (_, _) => ClearPinned();
        header.Children.Add(clearBtn);

        panel.Children.Add(header);

        _statusHint = new TextBlock
        {
            Text = ScenarioPinText.InitialHint,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _statusHint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(_statusHint);

        _barCanvas = new ScenarioBarComparisonCanvas { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(_barCanvas);

        _tableHost = new StackPanel();
        panel.Children.Add(_tableHost);

        Child = panel;
    }

    /// <summary>依 UiLanguage 更新固定標籤；若已重建過比較內容，同步重繪表格內容。</summary>
    public void RefreshUiLanguage()
    {
        _titleBlock.Text = ScenarioPinText.BoardTitle;
        _nameInput.ToolTip = ScenarioPinText.NameInputTip;
        _pinButton.Content = ScenarioPinText.PinButton;
        _insertReportButton.Content = ScenarioPinText.InsertReportButton;
        _clearButton.Content = ScenarioPinText.ClearButton;
        if (_hasRebuilt)
            RebuildComparisonUi();
        else
            _statusHint.Text = ScenarioPinText.InitialHint;
        // The canvas builds its labels while rendering, so a redraw is enough to pick up the new
        // language.
        _barCanvas.InvalidateVisual();
    }

    public PinnedScenarioSnapshot? PinCurrentFromProvider(string? overrideCustomName = null)
    {
        // With no subscriber, the pin is built from null results, an empty check list and a null
        // working tree; with several subscribers, a multicast Func returns only the last handler's
        // result.
        var src = SnapshotSourceProvider?.Invoke() ?? (null, Array.Empty<CheckRow>(), null);
        // Only a null override falls back to the name box; an empty override passes through and
        // PinSnapshot then applies the slot's default name.
        string custom = overrideCustomName ?? _nameInput.Text;
        var snap = PinSnapshot(custom, src.results, src.checks, src.work);
        // The name box is cleared after every pin, even when an override name was used.
        _nameInput.Clear();
        return snap;
    }

    public PinnedScenarioSnapshot PinSnapshot(string customName, JsonElement? results, IReadOnlyList<CheckRow> checks, JsonNode? workingJson)
    {
        string[] slots = ["方案甲", "方案乙", "方案丙"];
        // While fewer than three are pinned, the slot index equals the count; from then on it
        // stays at 2, so each new pin takes the third slot label and replaces that entry.
        int slotIndex = _pinned.Count < 3 ? _pinned.Count : 2;
        string slot = slots[slotIndex];
        // A blank or whitespace-only name falls back to a default chosen by slot index; any other
        // name is trimmed.
        string name = !string.IsNullOrWhiteSpace(customName) ? customName.Trim() :
            slotIndex switch { 0 => "基準設計案", 1 => "優化替代案一", _ => "減碳替代案二" };
        var snap = ScenarioAndTornadoEngine.ExtractSnapshot(slot, name, results, checks, workingJson);

        // Caps the list at three, so the baseline at index 0 and the second entry change only
        // through ClearPinned.
        if (_pinned.Count < 3) _pinned.Add(snap);
        else _pinned[2] = snap;

        RebuildComparisonUi();
        return snap;
    }

    public void ClearPinned()
    {
        _pinned.Clear();
        RebuildComparisonUi();
    }

    /// <summary>若尚未記錄任何方案，先以目前設計記錄為「基準設計案」，再產生比較報告段落。</summary>
    public string RequestInsertToReport()
    {
        // Guarantees the report has at least a baseline; the name is passed as an override so the
        // name box text is ignored.
        if (_pinned.Count == 0)
            PinCurrentFromProvider("基準設計案");

        var md = ScenarioAndTornadoEngine.GenerateReportComparisonMarkdown(_pinned);
        // Blank Markdown is still returned to the caller but not raised to subscribers.
        if (!string.IsNullOrWhiteSpace(md))
            InsertReportSectionRequested?.Invoke(md);
        return md;
    }

    private void RebuildComparisonUi()
    {
        _hasRebuilt = true;
        _tableHost.Children.Clear();
        _barCanvas.SetSnapshots(_pinned);
        // With nothing pinned, the canvas collapses and the table stays empty; only the hint is
        // updated.
        if (_pinned.Count == 0)
        {
            _statusHint.Text = ScenarioPinText.EmptyHint;
            return;
        }

        _statusHint.Text = ScenarioPinText.PinnedStatus(_pinned.Count, _pinned[0].DisplaySlotLabel, _pinned[0].DisplayName);

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // First column is fixed at 195 px for metric names; each snapshot gets one star column, so
        // they share the remaining width equally.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(195) });
        for (int i = 0; i < _pinned.Count; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int rIdx = 0;

        // Appends one auto-height row with the title in column 0 and cellBuilder(snapshot, index)
        // in column index + 1 for each snapshot; rIdx advances afterwards, so call order below
        // fixes row order.
        void AddRow(string metricTitle, Func<PinnedScenarioSnapshot, int, UIElement> cellBuilder, bool isHeader = false)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The header row gets its own tint; other rows shade on odd rIdx, and since the header
            // is row 0, the first metric row is shaded.
            var rowBg = isHeader
                ? new SolidColorBrush(Color.FromArgb(40, 2, 132, 199))
                : (rIdx % 2 == 1 ? new SolidColorBrush(Color.FromArgb(18, 100, 116, 139)) : Brushes.Transparent);

            var headerBorder = new Border
            {
                Background = rowBg,
                Padding = new Thickness(8, 5, 8, 5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(45, 148, 163, 184)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new TextBlock
                {
                    Text = metricTitle,
                    FontWeight = isHeader ? FontWeights.Bold : FontWeights.SemiBold,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            Grid.SetRow(headerBorder, rIdx);
            Grid.SetColumn(headerBorder, 0);
            grid.Children.Add(headerBorder);

            for (int i = 0; i < _pinned.Count; i++)
            {
                var cellBorder = new Border
                {
                    Background = rowBg,
                    Padding = new Thickness(8, 5, 8, 5),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(45, 148, 163, 184)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = cellBuilder(_pinned[i], i),
                };
                Grid.SetRow(cellBorder, rIdx);
                Grid.SetColumn(cellBorder, i + 1);
                grid.Children.Add(cellBorder);
            }

            rIdx++;
        }

        var baseline = _pinned[0];

        // The baseline column shows absolute carbon; others are classed by
        // CarbonReductionPercentVs(baseline) with a ±0.01 dead band, so 12.5 gives the green
        // reduced text, -3 gives the red increased text with 3, and 0.005 counts as flat.
        UIElement CarbonCell(PinnedScenarioSnapshot s, int idx)
        {
            if (idx == 0) return MakeText(ScenarioPinText.CarbonBaseline(s.LifecycleCarbonTonCo2e), bold: true);
            double pct = s.CarbonReductionPercentVs(baseline);
            if (pct >= 0.01) return MakeText(ScenarioPinText.CarbonReduced(s.LifecycleCarbonTonCo2e, pct), bold: true, fg: new SolidColorBrush(Color.FromRgb(5, 150, 105)));
            if (pct <= -0.01) return MakeText(ScenarioPinText.CarbonIncreased(s.LifecycleCarbonTonCo2e, Math.Abs(pct)), bold: true, fg: new SolidColorBrush(Color.FromRgb(220, 38, 38)));
            return MakeText(ScenarioPinText.CarbonFlat(s.LifecycleCarbonTonCo2e));
        }

        AddRow(ScenarioPinText.RowHeader, (s, idx) => MakeText(idx == 0 ? ScenarioPinText.SlotHeaderBaseline(s.DisplaySlotLabel, s.DisplayName) : ScenarioPinText.SlotHeader(s.DisplaySlotLabel, s.DisplayName), bold: true), isHeader: true);
        AddRow(ScenarioPinText.RowMetric, (s, _) => MakeText($"{s.DisplayMetricName} = {s.GoverningSafetyFactor:0.000}", bold: true));
        // Utilization ratio is multiplied by 100 for display; the text is green only when there
        // are no NG checks.
        AddRow(ScenarioPinText.RowUtilization, (s, _) => MakeText(ScenarioPinText.Utilization(s.GoverningUtilizationRatio * 100, s.OkCheckCount, s.NgCheckCount),
            fg: s.NgCheckCount == 0 ? new SolidColorBrush(Color.FromRgb(5, 150, 105)) : new SolidColorBrush(Color.FromRgb(220, 38, 38))));
        AddRow(ScenarioPinText.RowConcrete, (s, _) => MakeText($"{s.ConcreteM3:N1} m³"));
        AddRow(ScenarioPinText.RowRebar, (s, _) => MakeText($"{s.RebarTon:N2} t"));
        AddRow(ScenarioPinText.RowEarthwork, (s, _) => MakeText($"{s.EarthworkM3:N1} m³"));
        // Cost is shown in three currencies on two lines; only the NT$ figure feeds the bar chart.
        AddRow(ScenarioPinText.RowCost, (s, _) => MakeText($"NT$ {s.CostTwd:N0}\nUS$ {s.CostUsd:N0} ｜ ¥ {s.CostJpy:N0}", bold: true));
        AddRow(ScenarioPinText.RowCarbon, CarbonCell);

        _tableHost.Children.Add(grid);
    }

    /// <summary>
    /// Without an explicit brush, the foreground is bound to the "Ink" resource so it follows theme
    /// changes; explicit status colours stay fixed.
    /// </summary>
    private static TextBlock MakeText(string s, bool bold = false, Brush? fg = null)
    {
        var t = new TextBlock { Text = s, FontSize = 12, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        if (fg != null) t.Foreground = fg; else t.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        return t;
    }
}
