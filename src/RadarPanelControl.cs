using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 算前雷達抽屜：標題列（重掃、關閉）、嚴重度與領域篩選、搜尋、摘要與計算規模，以及診斷卡片清單
/// （點卡片定位、可快速修正者附按鈕）。
/// </summary>
public sealed class RadarPanelControl : UserControl
{
    public event Action<PreflightDiagDto>? NavigateRequested;
    public event Action<PreflightDiagDto>? QuickFixRequested;
    public event Action? RescanRequested;
    public event Action? CloseRequested;

    private readonly ComboBox _severity = new() { Width = 130, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ComboBox _category = new() { Width = 110, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBox _search = new() { Width = 140 };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) };
    private readonly TextBlock _workload = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly StackPanel _list = new();
    private readonly Button _rescan = new() { Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
    private readonly Button _close = new() { Content = "✕", Padding = new Thickness(8, 2, 8, 2) };
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
    private List<PreflightDiagDto> _diags = new();
    private PreflightWorkloadDto _load = new();

    private static readonly string[] SeverityKeys = { "", "error", "warning" };
    private static readonly string[] CategoryKeys = { "", "elevation_geometry", "network_topology", "boundary_crs", "file_syntax", "physical_param" };

    public RadarPanelControl()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        Width = 420;
        _rescan.Click += (_, _) => RescanRequested?.Invoke();
        _close.Click += (_, _) => CloseRequested?.Invoke();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_close, Dock.Right);
        DockPanel.SetDock(_rescan, Dock.Right);
        head.Children.Add(_close);
        head.Children.Add(_rescan);
        head.Children.Add(_title);
        ApplyLanguage();
        _severity.SelectionChanged += (_, _) => Render();
        _category.SelectionChanged += (_, _) => Render();
        _search.TextChanged += (_, _) => Render();
        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        filters.Children.Add(_severity);
        filters.Children.Add(_category);
        filters.Children.Add(_search);

        var top = new StackPanel();
        top.Children.Add(head);
        top.Children.Add(filters);
        top.Children.Add(_summary);
        top.Children.Add(_workload);
        var root = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = new Border { Child = root, BorderThickness = new Thickness(1, 0, 0, 0) };
        SetResourceReference(BackgroundProperty, "Surface");
        ((Border)Content).SetResourceReference(Border.BorderBrushProperty, "Line");
    }

    /// <summary>介面語言切換後重寫所有文字（篩選選擇保留）。</summary>
    public void ApplyLanguage()
    {
        _title.Text = RadarText.PanelTitle;
        _rescan.Content = RadarText.RescanButton;
        _rescan.ToolTip = RadarText.RescanTip;
        _close.ToolTip = RadarText.CloseTip;
        _search.ToolTip = RadarText.SearchTip;
        int sev = Math.Max(0, _severity.SelectedIndex), cat = Math.Max(0, _category.SelectedIndex);
        _severity.Items.Clear();
        _category.Items.Clear();
        foreach (var k in SeverityKeys) _severity.Items.Add(RadarText.SeverityChip(k));
        foreach (var k in CategoryKeys) _category.Items.Add(RadarText.CategoryChip(k));
        _severity.SelectedIndex = sev;
        _category.SelectedIndex = cat;
        BindResult(_diags, _load);
    }

    /// <summary>換上新一輪掃描結果並重繪。</summary>
    public void BindResult(IReadOnlyList<PreflightDiagDto> diags, PreflightWorkloadDto workload)
    {
        _diags = diags.ToList();
        _load = workload;
        int errs = _diags.Count(d => d.IsError);
        _summary.Text = _diags.Count == 0 ? RadarText.SummaryAllPassed : RadarText.SummaryCounts(errs, _diags.Count - errs);
        _workload.Text = RadarText.WorkloadDisplay(workload);
        Render();
    }

    private void Render()
    {
        _list.Children.Clear();
        string sev = SeverityKeys[Math.Max(0, _severity.SelectedIndex)];
        string cat = CategoryKeys[Math.Max(0, _category.SelectedIndex)];
        string q = _search.Text.Trim();
        var shown = _diags.Where(d => (sev.Length == 0 || (sev == "error") == d.IsError)
                                      && (cat.Length == 0 || d.Category == cat)
                                      && (q.Length == 0 || d.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || d.DisplayMessage.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || d.Code.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        if (shown.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = _diags.Count == 0 ? RadarText.ListNoIssues : RadarText.ListNoMatch, Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        foreach (var d in shown) _list.Children.Add(Card(d));
    }

    private Border Card(PreflightDiagDto d)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = (d.IsError ? "🔴 " : "🟡 ") + d.DisplayTitle, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = d.DisplayMessage, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
        body.Children.Add(new TextBlock { Text = $"{d.Code} · {RadarText.CategoryLabel(d.Category)} · {RadarText.TargetBadge(d.TargetView)}", FontSize = 11, Opacity = 0.7 });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var fly = new Button { Content = RadarText.FlyButton, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 6, 0) };
        fly.Click += (_, _) => NavigateRequested?.Invoke(d);
        actions.Children.Add(fly);
        if (!string.IsNullOrEmpty(d.QuickFix))
        {
            var fix = new Button { Content = RadarText.QuickFixLabel(d.QuickFix), Padding = new Thickness(6, 1, 6, 1) };
            fix.Click += (_, _) => QuickFixRequested?.Invoke(d);
            actions.Children.Add(fix);
        }
        body.Children.Add(actions);
        var card = new Border
        {
            Child = body, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(3, 1, 1, 1),
            BorderBrush = d.IsError ? Brushes.IndianRed : Brushes.Goldenrod, ToolTip = RadarText.CardTip, Cursor = System.Windows.Input.Cursors.Hand,
        };
        card.MouseLeftButtonUp += (_, _) => NavigateRequested?.Invoke(d);
        return card;
    }
}
