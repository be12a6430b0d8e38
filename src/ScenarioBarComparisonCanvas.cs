/*
 * Draws a grouped vertical bar chart of pinned scenario snapshots in OnRender, with one group per
 * metric (governing safety factor, concrete volume, cost in units of 10,000 and lifecycle carbon)
 * and one bar per snapshot inside each group, plus a legend row across the top. SetSnapshots
 * stores the list, sets the element's height and requests a redraw. Each group is scaled to its
 * own maximum across snapshots, so bar heights compare scenarios within a metric, never across
 * metrics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 方案永久記錄比較：OnRender 垂直長條圖（FS、混凝土、成本、碳足跡；鋼筋/土方在表格內）。
/// </summary>
public sealed class ScenarioBarComparisonCanvas : FrameworkElement
{
    /// <summary>
    /// Starts as an empty array so OnRender can read Count without a null check; SetSnapshots
    /// stores the caller's list reference as given.
    /// </summary>
    private IReadOnlyList<PinnedScenarioSnapshot> _snapshots = Array.Empty<PinnedScenarioSnapshot>();
    /// <summary>
    /// Picked by snapshot position modulo three and shared by legend swatches and bars, so a
    /// scenario keeps one colour throughout the chart.
    /// </summary>
    private static readonly Color[] SlotColors =
    [
        Color.FromRgb(0x02, 0x84, 0xC7), Color.FromRgb(0x05, 0x96, 0x69), Color.FromRgb(0xD9, 0x77, 0x06)
    ];

    public void SetSnapshots(IReadOnlyList<PinnedScenarioSnapshot> snapshots)
    {
        _snapshots = snapshots ?? Array.Empty<PinnedScenarioSnapshot>();
        // An empty list collapses the element to zero height so it takes no layout space;
        // otherwise a fixed 190 px.
        Height = _snapshots.Count == 0 ? 0 : 190;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn when no snapshots exist or the element is too small for the padding,
        // legend and labels.
        if (_snapshots.Count == 0 || ActualWidth < 120 || ActualHeight < 80) return;

        bool dark = CanvasThemePalette.ShouldUseDarkCanvas(false);
        SolidColorBrush inkBr = CanvasThemePalette.Brush(dark ? Color.FromRgb(0xE2, 0xE8, 0xF0) : Color.FromRgb(0x1E, 0x29, 0x3B));
        SolidColorBrush mutedBr = CanvasThemePalette.Brush(dark ? Color.FromRgb(0x94, 0xA3, 0xB8) : Color.FromRgb(0x64, 0x74, 0x8B));
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Each entry is a group label, a value selector and a numeric format; cost is divided by
        // 10000.0, so a CostTwd of 2,500,000 shows as 250.0 under "N1".
        var metrics = new (string Title, Func<PinnedScenarioSnapshot, double> Value, string Format)[]
        {
            (ScenarioPinText.BarFs, s => s.GoverningSafetyFactor, "0.00"),
            (ScenarioPinText.BarConcrete, s => s.ConcreteM3, "N0"),
            (ScenarioPinText.BarCost, s => s.CostTwd / 10000.0, "N1"),
            (ScenarioPinText.BarCarbon, s => s.LifecycleCarbonTonCo2e, "N1"),
        };

        const double leftPad = 16, rightPad = 16, topPad = 28, bottomPad = 30;
        double chartW = ActualWidth - leftPad - rightPad;
        // Floors the plot height at 40; at the minimum drawable height of 80, 80 - 28 - 30 = 22 is
        // raised to 40.
        double chartH = Math.Max(40, ActualHeight - topPad - bottomPad);
        double groupW = chartW / metrics.Length;

        double legX = leftPad;
        for (int i = 0; i < _snapshots.Count; i++)
        {
            Color c = SlotColors[i % SlotColors.Length];
            dc.DrawRoundedRectangle(CanvasThemePalette.Brush(c), null, new Rect(legX, 6, 12, 12), 2, 2);
            FormattedText legLab = MakeText(ScenarioPinText.LegendEntry(_snapshots[i].DisplaySlotLabel, _snapshots[i].DisplayName), 11, inkBr, bold: true);
            dc.DrawText(legLab, new Point(legX + 16, 4));
            legX += legLab.Width + 32;
        }

        for (int gi = 0; gi < metrics.Length; gi++)
        {
            var (title, valueFn, format) = metrics[gi];
            double groupX = leftPad + gi * groupW;
            // Group maximum over all snapshots; the 1e-6 floor keeps the division below defined
            // when every value is zero or negative.
            double maxV = Math.Max(1e-6, _snapshots.Max(valueFn));
            double plotW = groupW * 0.76;
            // Bars fill 76% of the group, less a 6 px gap each, capped at 36 and never negative;
            // with ActualWidth 632, groupW is 150, plotW 114, and three snapshots give 114 / 3 - 6
            // = 32.
            double barW = Math.Max(0, Math.Min(36, plotW / Math.Max(1, _snapshots.Count) - 6));
            // Centres the bar row in its group: three bars of 32 span 3 × 38 - 6 = 108, so they
            // start 21 px into a 150 px group.
            double startX = groupX + (groupW - (_snapshots.Count * (barW + 6) - 6)) * 0.5;

            dc.DrawLine(new Pen(CanvasThemePalette.Brush(110, 148, 163, 184), 1), new Point(groupX + 8, topPad + chartH), new Point(groupX + groupW - 8, topPad + chartH));

            for (int si = 0; si < _snapshots.Count; si++)
            {
                // Negative values are clamped to zero, and the label shows the clamped value.
                double v = Math.Max(0, valueFn(_snapshots[si]));
                // Height is proportional to the group maximum, keeping 18 px of headroom for the
                // value label; the 3 px minimum keeps a zero bar visible.
                double barH = Math.Max(3, v / maxV * (chartH - 18));
                double x = startX + si * (barW + 6);
                double y = topPad + chartH - barH;
                SolidColorBrush br = CanvasThemePalette.Brush(SlotColors[si % SlotColors.Length]);
                dc.DrawRoundedRectangle(br, null, new Rect(x, y, barW, barH), 3, 3);
                FormattedText valText = MakeText(v.ToString(format, CultureInfo.InvariantCulture), 9.5, inkBr, bold: true);
                dc.DrawText(valText, new Point(x + (barW - valText.Width) * 0.5, y - valText.Height - 2));
            }

            FormattedText groupLabel = MakeText(title, 11, mutedBr, bold: true);
            dc.DrawText(groupLabel, new Point(groupX + (groupW - groupLabel.Width) * 0.5, topPad + chartH + 6));
        }

        // Captures the DPI read above; text is shaped with the current culture while bar values
        // are formatted with the invariant culture.
        FormattedText MakeText(string s, double sz, Brush br, bool bold = false) =>
            new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft JhengHei UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                sz, br, dpi);
    }
}
