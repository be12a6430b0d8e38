/*
 * Draws a small chart of a soil's water content θ and relative conductivity kr against suction
 * head, with suction on a log₁₀ axis from 0.01 m to 1000 m. SetParameters clamps and stores the
 * soil parameters, and each redraw samples UsdaSoilCatalog.Evaluate across that range to build the
 * curves. Mouse move and leave events only record or clear the pointer position and request a
 * redraw. OnRender then draws a readout for that point: a marker on each curve and a tooltip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 土壤水分特性曲線：log₁₀|ψ| 上 θ(左)／kr(右)；滑鼠移動時顯示該點數值。
/// </summary>
public sealed class SwccMiniChartControl : FrameworkElement
{
    /// <summary>
    /// Suction axis bounds in log₁₀ metres: -2 to 3 spans five decades, which the tick loop labels
    /// 0.01 through 10³.
    /// </summary>
    private const double LogMin = -2.0;
    private const double LogMax = 3.0;
    /// <summary>
    /// The right axis maps kr on a log scale from 1e-5 to 1; values outside this range are pinned
    /// to the edges.
    /// </summary>
    private const double KrLogMin = -5.0;
    private const double KrLogMax = 0.0;

    private static readonly Typeface ChartFont = new("Microsoft JhengHei UI, Segoe UI");

    /// <summary>
    /// Default values equal catalog entry 3, so the chart shows a valid curve before SetParameters
    /// is first called.
    /// </summary>
    private double _thetaR = 0.078;
    private double _thetaS = 0.43;
    private double _alphaPerM = 3.6;
    private double _vgN = 1.56;
    private bool _isGardner;
    private string? _subtitle;
    /// <summary>
    /// Pointer position in control coordinates, or null when the pointer has left. OnRender reads
    /// it to draw the readout.
    /// </summary>
    private Point? _hoverPos;

    public SwccMiniChartControl()
    {
        Height = 148;
        MinHeight = 136;
        Cursor = Cursors.Cross;
        ClipToBounds = true;
    }

    public void SetParameters(double thetaR, double thetaS, double alphaPerM, double vgN, bool isGardner, string? subtitle)
    {
        // Each non-finite input falls back to its default instead of being clamped.
        _thetaR = double.IsFinite(thetaR) ? Math.Clamp(thetaR, 0.0, 0.6) : 0.078;
        // Keeps θs at least 0.02 above the clamped θr, so the θ range never collapses. For
        // example, θr 0.6 with θs 0.5 gives θs 0.62.
        _thetaS = double.IsFinite(thetaS) ? Math.Max(_thetaR + 1e-3 * 20, Math.Clamp(thetaS, 0.08, 0.8)) : 0.43;
        _alphaPerM = double.IsFinite(alphaPerM) ? Math.Clamp(alphaPerM, 0.01, 100.0) : 3.6;
        _vgN = double.IsFinite(vgN) ? Math.Clamp(vgN, 1.01, 8.0) : 1.56;
        _isGardner = isGardner;
        _subtitle = subtitle ?? "";
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _hoverPos = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverPos = null;
        InvalidateVisual();
    }

    private FormattedText MakeText(string text, double size, Brush fg, bool bold = false)
    {
        // Passing PixelsPerDip lets FormattedText measure and render correctly under display
        // scaling. Width and Height are then used for layout.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(ChartFont.FontFamily, FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size,
            fg,
            dpi);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var hh = ActualHeight;
        // Below 120×90 nothing is drawn, not even the frame, because the margins would leave too
        // little plot area.
        if (w < 120 || hh < 90)
            return;

        var outer = new Rect(0.5, 0.5, w - 1, hh - 1);
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromRgb(250, 252, 254)),
            new Pen(new SolidColorBrush(Color.FromRgb(207, 216, 220)), 1),
            outer,
            5,
            5);

        const double mt = 22.0;
        const double mbLog = 24.0;
        const double mr = 40.0;
        const double ml = 34.0;
        // The plot width and height have floors of 40 and 36, so the scale functions never divide
        // by zero. When the control is small, the plot can run past the right margin.
        var pw = Math.Max(40, w - ml - mr);
        var ph = Math.Max(36, hh - mt - mbLog);
        var plot = new Rect(ml, mt, pw, ph);
        var thetaCol = Color.FromRgb(2, 119, 189);
        var krCol = Color.FromRgb(216, 67, 21);
        var thetaBrush = new SolidColorBrush(thetaCol);
        var krBrush = new SolidColorBrush(krCol);
        var gridText = new SolidColorBrush(Color.FromRgb(84, 110, 122));
        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(95, 207, 216, 220)), 0.8) { DashStyle = DashStyles.Dot };
        // Rounds θs up to the next tenth, with at least 0.5, to give the top of the left axis. θs
        // 0.43 gives 0.5; θs 0.55 gives 0.6.
        var thetaTop = Math.Max(0.5, Math.Ceiling(_thetaS * 10) / 10);

        // Linear in log suction. With pw 300, lg 0 (1 m) lands at ml + 2/5·300 = ml + 120.
        double XOfLog(double lg) => ml + (lg - LogMin) / (LogMax - LogMin) * pw;
        double YOfTheta(double th)
        {
            var v = Math.Clamp(th / thetaTop, 0.0, 1.0);
            return mt + (1.0 - v) * ph;
        }

        double YOfKr(double kr)
        {
            // kr is floored at 1e-5 before the log so that zero stays finite. For example, kr 1e-2
            // gives bg -2 and u 0.6, which is 40% of the height below the top.
            var bg = Math.Clamp(Math.Log10(Math.Max(1e-5, kr)), KrLogMin, KrLogMax);
            var u = (bg - KrLogMin) / (KrLogMax - KrLogMin);
            return mt + (1.0 - u) * ph;
        }

        // 圖例（上方）
        dc.DrawLine(new Pen(thetaBrush, 2.2), new Point(ml, 10), new Point(ml + 16, 10));
        var lgT = MakeText(SwccChartText.ThetaLegend, 9.8, thetaBrush, bold: true);
        dc.DrawText(lgT, new Point(ml + 19, 3));
        // The x position of the kr legend key follows the measured width of the θ legend text, so
        // the two legend entries never overlap in any UI language.
        var keyX = ml + 24 + lgT.Width + 8;
        dc.DrawLine(new Pen(krBrush, 2.0) { DashStyle = DashStyles.Dash }, new Point(keyX, 10), new Point(keyX + 16, 10));
        var lgK = MakeText(SwccChartText.KrLegend, 9.8, krBrush, bold: true);
        dc.DrawText(lgK, new Point(keyX + 19, 3));
        // _subtitle is only null before SetParameters has run. After that it is at least empty,
        // and an empty subtitle hides the tag.
        var tag = _subtitle ?? UsdaSoilCatalog.All[3].ComboLabel;
        if (tag.Length > 0)
        {
            var sub = MakeText(tag, 9.5, gridText);
            // The subtitle is drawn only if it fits after both legend entries; otherwise it is
            // left out.
            if (keyX + 24 + lgK.Width + sub.Width + 8 < w)
                dc.DrawText(sub, new Point(w - mr - sub.Width + 32, 3));
        }

        dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(176, 190, 197)), 0.9), plot);

        var logs = new[] { "0.01", "0.1", "1", "10", "100", "10³" };
        // Labels are drawn at all six decades. Only interior grid lines are drawn, because the
        // plot border already marks the two ends.
        for (var i = 0; i <= 5; i++)
        {
            var lg = LogMin + i;
            var x = XOfLog(lg);
            if (i > 0 && i < 5)
                dc.DrawLine(gridPen, new Point(x, mt), new Point(x, mt + ph));
            var tl = MakeText(logs[i], 9.0, gridText);
            dc.DrawText(tl, new Point(x - tl.Width / 2, mt + ph + 2));
        }

        var axisLb = MakeText(SwccChartText.SuctionAxis, 9.2, gridText);
        dc.DrawText(axisLb, new Point(ml + (pw - axisLb.Width) / 2, hh - axisLb.Height - 1));

        // Draws three θ ticks at 0, half of thetaTop and thetaTop, with a grid line only at the
        // middle one.
        for (var f = 0; f <= 2; f++)
        {
            var th = thetaTop * f / 2.0;
            var y = YOfTheta(th);
            if (f > 0 && f < 2) dc.DrawLine(gridPen, new Point(ml, y), new Point(ml + pw, y));
            var tl = MakeText($"{th:0.00}", 9.0, thetaBrush);
            dc.DrawText(tl, new Point(ml - tl.Width - 3, y - tl.Height / 2));
        }

        // kr 軸標籤（右，log 刻度）
        foreach (var (kr, lg) in new[] { (1.0, "1"), (1e-2, "10⁻²"), (1e-5, "10⁻⁵") })
        {
            var y = YOfKr(kr);
            var tr = MakeText(lg, 8.8, krBrush);
            dc.DrawText(tr, new Point(ml + pw + 3, y - tr.Height / 2));
        }

        // 1/α 參考線
        var lgAlpha = 1.0 / Math.Max(1e-3, _alphaPerM);
        var lgAlphaLog = Math.Log10(lgAlpha);
        if (lgAlphaLog >= LogMin && lgAlphaLog <= LogMax)
        {
            var x = XOfLog(lgAlphaLog);
            var altBrush = new SolidColorBrush(Color.FromRgb(46, 125, 50));
            dc.DrawLine(new Pen(altBrush, 1.0) { DashStyle = DashStyles.Dot },
                new Point(x, mt), new Point(x, mt + ph));
            var at = MakeText($"1/α={lgAlpha:0.##}m", 8.6, altBrush);
            // Keeps the label inside the plot. The outer Max stops Clamp from throwing when the
            // label is wider than the plot.
            var tx = Math.Clamp(x + 2, ml + 2, Math.Max(ml + 2, ml + pw - at.Width - 2));
            dc.DrawText(at, new Point(tx, mt + 2));
        }

        var thetaGeo = new StreamGeometry();
        var krGeo = new StreamGeometry();
        var fillGeo = new StreamGeometry();
        using (var gt = thetaGeo.Open())
        using (var gk = krGeo.Open())
        using (var gf = fillGeo.Open())
        {
            // Uses 121 evenly spaced samples in log space, one per 1/24 decade. All three
            // geometries share the same x values.
            for (var i = 0; i <= 120; i++)
            {
                var lg = LogMin + (LogMax - LogMin) * i / 120.0;
                var psi = Math.Pow(10.0, lg);
                var (_, th, kr) = UsdaSoilCatalog.Evaluate(psi, _thetaR, _thetaS, _alphaPerM, _vgN, _isGardner);
                var pt = new Point(XOfLog(lg), YOfTheta(th));
                var pk = new Point(XOfLog(lg), YOfKr(kr));
                if (i == 0)
                {
                    // The fill figure starts on the bottom edge below the first sample, so it
                    // encloses the area under the θ curve.
                    gf.BeginFigure(new Point(pt.X, mt + ph), isFilled: true, isClosed: true);
                    gf.LineTo(pt, isStroked: true, isSmoothJoin: false);
                    gt.BeginFigure(pt, false, false);
                    gk.BeginFigure(pk, false, false);
                }
                else
                {
                    gf.LineTo(pt, isStroked: true, isSmoothJoin: false);
                    gt.LineTo(pt, isStroked: true, isSmoothJoin: false);
                    gk.LineTo(pk, isStroked: true, isSmoothJoin: false);
                }
            }
            // The last sample lies at x = ml + pw, so this segment drops straight to the
            // bottom-right corner. Closing the figure then runs back along the bottom edge.
            gf.LineTo(new Point(ml + pw, mt + ph), isStroked: true, isSmoothJoin: false);
        }

        // Clips the curves, fill and hover readout to the plot. The matching Pop is at the very
        // end, so both drawing paths run inside the clip.
        dc.PushClip(new RectangleGeometry(plot));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(28, 2, 136, 209)), null, fillGeo);
        dc.DrawGeometry(null, new Pen(thetaBrush, 2.1), thetaGeo);
        dc.DrawGeometry(null, new Pen(krBrush, 1.9) { DashStyle = DashStyles.Dash }, krGeo);

        if (_hoverPos is { } hv && plot.Contains(hv))
        {
            // Inverts XOfLog, so the readout is computed exactly at the pointer's suction rather
            // than snapped to the nearest sample.
            var lg = LogMin + (hv.X - ml) / pw * (LogMax - LogMin);
            var psi = Math.Pow(10.0, lg);
            var (se, th, kr) = UsdaSoilCatalog.Evaluate(psi, _thetaR, _thetaS, _alphaPerM, _vgN, _isGardner);
            var yT = YOfTheta(th);
            var yK = YOfKr(kr);
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(140, 55, 71, 79)), 0.9) { DashStyle = DashStyles.Dot },
                new Point(hv.X, mt), new Point(hv.X, mt + ph));
            dc.DrawEllipse(thetaBrush, new Pen(Brushes.White, 1.2), new Point(hv.X, yT), 3.6, 3.6);
            dc.DrawEllipse(krBrush, new Pen(Brushes.White, 1.2), new Point(hv.X, yK), 3.6, 3.6);
            // Suction head in metres of water is multiplied by 9.81 to give kPa. For example, 1 m
            // is shown as 9.8 kPa.
            var tip = $"|ψ|={psi:0.##}m ({psi * 9.81:0.#}kPa) ｜ θ={th:0.000} (Se={se * 100:0.#}%) ｜ kr={kr:0.00E+0}";
            var tipText = MakeText(tip, 9.0, Brushes.White, bold: true);
            var boxX = Math.Clamp(hv.X - tipText.Width / 2 - 5, ml + 2, Math.Max(ml + 2, ml + pw - tipText.Width - 12));
            // In the lower 55% of the plot the tip goes to the top, otherwise to the bottom,
            // keeping it away from the pointer.
            var boxY = hv.Y > mt + ph * 0.45 ? (mt + 3) : (mt + ph - tipText.Height - 7);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(218, 30, 41, 59)),
                null,
                new Rect(boxX, boxY, tipText.Width + 10, tipText.Height + 4),
                3, 3);
            dc.DrawText(tipText, new Point(boxX + 5, boxY + 2));
        }

        dc.Pop();
    }
}
