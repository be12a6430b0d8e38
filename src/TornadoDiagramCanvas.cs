/*
 * Draws a tornado sensitivity chart from a TornadoScanReport. Each sorted bar becomes a row with a
 * rank label, a minus-side and a plus-side pair of horizontal bars, and a swing figure on the
 * right. The bars extend from a dashed centre line that marks the base metric value. SetReport
 * stores the report, sizes the element's height to the row count and requests a redraw. OnRender
 * then derives one horizontal scale shared by every row, and draws nothing when there is no
 * report, no bars, or a width under 180.
 */
using System.Windows;
using System.Windows.Media;
using WpfFormatted = System.Windows.Media.FormattedText;

namespace HydroStudio;

/// <summary>龍捲風圖 WPF 向量繪製</summary>
public sealed class TornadoDiagramCanvas : System.Windows.FrameworkElement
{
    private TornadoScanReport? _report;

    public TornadoScanReport? CurrentReport => _report;

    public void SetReport(TornadoScanReport? report)
    {
        _report = report;
        // Height is a 58 header-and-margin allowance plus 42 per row, so 3 bars give 58 + 126 =
        // 184; with nothing to draw the element collapses to 0.
        Height = report is null || report.SortedBars.Count == 0 ? 0 : 58 + report.SortedBars.Count * 42;
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        if (_report is null || _report.SortedBars.Count == 0 || ActualWidth < 180)
        {
            return;
        }

        var dark = CanvasThemePalette.ShouldUseDarkCanvas();
        var ink = CanvasThemePalette.Brush(dark ? Color.FromRgb(241, 245, 249) : Color.FromRgb(15, 23, 42));
        var aside = CanvasThemePalette.Brush(dark ? Color.FromRgb(148, 163, 184) : Color.FromRgb(71, 85, 105));

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var baseVal = _report.BaseMetricValue;
        // Starting from 1e-6 instead of zero keeps the division in X finite when every output
        // equals the base value.
        var maxDelta = 1e-6;
        foreach (var bar in _report.SortedBars)
        {
            maxDelta = Math.Max(maxDelta, Math.Abs(bar.OutputMinus20Pct - baseVal));
            maxDelta = Math.Max(maxDelta, Math.Abs(bar.OutputMinus10Pct - baseVal));
            maxDelta = Math.Max(maxDelta, Math.Abs(bar.OutputPlus10Pct - baseVal));
            maxDelta = Math.Max(maxDelta, Math.Abs(bar.OutputPlus20Pct - baseVal));
        }

        // Adds 18% headroom so the widest bar stops short of the plot edge: a largest deviation of
        // 10 gives maxDelta 11.8, and that bar fills 10 / 11.8 ≈ 85% of the half-width.
        maxDelta *= 1.18;

        // The label column is at most 245 wide or 36% of the width, and 95 is kept on the right
        // for the swing text; at width 600, labelW = 216, plotL = 226, plotW = 279 and centerX =
        // 365.5.
        var labelW = Math.Min(245, ActualWidth * 0.36);
        const double rightMetric = 95;
        var plotL = labelW + 10;
        var plotW = Math.Max(80, ActualWidth - plotL - rightMetric);
        var centerX = plotL + plotW * 0.5;

        WpfFormatted FT(string s, double sz, Brush br, bool bold = false) =>
            new(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Microsoft JhengHei UI"),
                    FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                sz, br, dpi);

        // Maps an output to an x position with the base value at centerX and base ± maxDelta at
        // the plot edges; with the numbers above and maxDelta 11.8, base + 10 lands at 365.5 + 10
        // / 11.8 × 139.5 ≈ 483.7.
        double X(double val) => centerX + (val - baseVal) / maxDelta * (plotW * 0.5);

        const double topH = 34;
        const double rowH = 42;

        dc.DrawText(
            FT($"{TornadoText.Legend(ScenarioMetricText.Display(_report.MetricLabel), baseVal)}",
                11, aside, true),
            new System.Windows.Point(10, 6));

        var brRedDeep = CanvasThemePalette.Brush(Color.FromRgb(239, 68, 68));
        var brRedLight = CanvasThemePalette.Brush(Color.FromRgb(252, 165, 165));
        var brBlueDeep = CanvasThemePalette.Brush(Color.FromRgb(2, 132, 199));
        var brBlueLight = CanvasThemePalette.Brush(Color.FromRgb(125, 211, 252));

        // Rows follow SortedBars order, so the shown rank is the list position plus one.
        for (var i = 0; i < _report.SortedBars.Count; i++)
        {
            var bar = _report.SortedBars[i];
            var rowY = topH + i * rowH;

            // 焦點列（#1）加上金色 halo，讓單一因子結論不需另外看文字也一眼看到。
            if (bar.IsTopControllingFactor)
            {
                var halo = new SolidColorBrush(Color.FromArgb(26, 245, 158, 11));
                var stroke = new Pen(new SolidColorBrush(Color.FromArgb(140, 245, 158, 11)), 1.0);
                dc.DrawRoundedRectangle(halo, stroke, new Rect(4, rowY - 3, ActualWidth - 8, rowH - 6), 6, 6);
            }

            var label = FT((bar.IsTopControllingFactor ? "👑 #1 " : $"#{i + 1} ") + bar.Label,
                11.5, ink, bar.IsTopControllingFactor);
            dc.DrawText(label, new System.Windows.Point(10, rowY + 6));

            // 先 ±20%（外層較深粗）畫在底，再 ±10%（內層較淺細）覆蓋，形成清楚的「外/內雙層效應」。
            DrawLevel(bar.OutputMinus20Pct, bar.OutputMinus10Pct, brRedDeep, brRedLight,
                yOffset: 3, barH: 12, rowY: rowY);
            DrawLevel(bar.OutputPlus20Pct, bar.OutputPlus10Pct, brBlueDeep, brBlueLight,
                yOffset: 17, barH: 12, rowY: rowY);

            var swingText = FT(TornadoText.Swing(bar.SwingAbs),
                10.5, bar.IsTopControllingFactor ? CanvasThemePalette.Brush(Color.FromRgb(217, 119, 6)) : aside,
                bar.IsTopControllingFactor);
            dc.DrawText(swingText, new System.Windows.Point(plotL + plotW + 8, rowY + 8));
        }

        // The dashed base line is drawn after all bars so it stays visible on top of them.
        dc.DrawLine(
            new Pen(ink, 1.5) { DashStyle = DashStyles.Dash },
            new System.Windows.Point(centerX, topH - 4),
            new System.Windows.Point(centerX, topH + _report.SortedBars.Count * rowH - 6));

        // Each rectangle spans from centerX to the mapped value on whichever side it falls;
        // minimum widths of 2 and 1.5 keep a zero-effect bar visible. The inner rectangle is inset
        // by 2 and drawn second so it overlays the outer one.
        void DrawLevel(double v20, double v10, Brush br20, Brush br10, double yOffset, double barH, double rowY)
        {
            var x20 = X(v20);
            var x10 = X(v10);
            var r20 = new Rect(Math.Min(centerX, x20), rowY + yOffset,
                Math.Max(2, Math.Abs(x20 - centerX)), barH);
            var r10 = new Rect(Math.Min(centerX, x10), rowY + yOffset + 2,
                Math.Max(1.5, Math.Abs(x10 - centerX)), Math.Max(2, barH - 4));
            dc.DrawRoundedRectangle(br20, null, r20, 2, 2);
            dc.DrawRoundedRectangle(br10, null, r10, 1.5, 1.5);
        }
    }
}
