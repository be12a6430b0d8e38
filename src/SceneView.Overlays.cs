/*
 * Draws three non-interactive WPF overlays for a 3D scene: a colorbar panel for a mapped quantity,
 * a grid backdrop with an elevation scale, and an E/N/Z orientation triad. Each one builds its
 * whole picture in OnRender from its own fields and properties, so changing that state only shows
 * after a redraw; TriadOverlay.Set requests that redraw itself. The colorbar stacks upward from
 * the bottom edge: the attribution comes first, then a notes box, a no-data box or the full bar.
 * The triad projects the world unit axes onto a camera basis built from an azimuth and an
 * elevation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HydroStudio;

public sealed partial class SceneView : Border
{
    internal sealed partial class QuantColorbarOverlay : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            // Cleared on every render so that it holds only the strings formatted in this pass, in
            // the order MakeText created them.
            LastDrawnTexts.Clear();
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Microsoft JhengHei UI");
            double width = ActualWidth;
            double bottom = ActualHeight;

            // Records every string before formatting it, and wraps text at the element width minus
            // 12, with a floor of 40 DIPs so narrow layouts still get a usable width.
            FormattedText MakeText(string text, double size, Color color, bool bold = false)
            {
                LastDrawnTexts.Add(text);
                return new FormattedText(
                    text,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    bold ? new Typeface(typeface.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal) : typeface,
                    size,
                    new SolidColorBrush(color),
                    dpi)
                {
                    MaxTextWidth = Math.Max(40, ActualWidth - 12),
                };
            }

            if (!string.IsNullOrEmpty(_attribution))
            {
                var attribution = MakeText(_attribution, 10.5, Color.FromArgb(225, 218, 238, 255));
                // Moves the working bottom up by the attribution height plus 2, so every later box
                // stacks above the attribution.
                bottom -= attribution.Height + 2;
                dc.DrawText(attribution, new Point(2, bottom));
            }

            // Notes replace the colorbar only while _mode is zero or below; at most four are
            // shown, each with a bullet, and the method returns without drawing a bar.
            if (_notes.Count > 0 && _mode <= 0)
            {
                var notes = MakeText(
                    Engine3dText.NotesTitle(null) + "\n" + string.Join("\n", _notes.Take(4).Select(n => "• " + n)),
                    10.5,
                    Color.FromRgb(255, 224, 130));
                // The box is the text size plus 16 horizontal and 8 vertical padding, capped at
                // the element width; its top is 12 above bottom, which leaves a 4-DIP gap
                // underneath.
                var notesRect = new Rect(0, bottom - notes.Height - 12, Math.Min(width, notes.Width + 16), notes.Height + 8);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(215, 7, 16, 26)), null, notesRect, 4, 4);
                dc.DrawText(notes, new Point(8, notesRect.Top + 4));
                return;
            }

            // With no notes and a mode of zero or below, only the attribution is drawn.
            if (_mode <= 0) return;

            // The title goes in full-width parentheses for Chinese UI and ASCII ones otherwise,
            // and a reason, if present, goes on its own line.
            if (_spec is null || !_spec.Available)
            {
                string title = _spec?.Title;
                string titleSuffix = !string.IsNullOrEmpty(title)
                    ? (UiI18n.IsZh ? "（" + title + "）" : " (" + title + ")")
                    : "";
                string reason = _spec?.Reason;
                string message = Engine3dText.ColorbarNoData(null) + titleSuffix + (!string.IsNullOrEmpty(reason) ? "\n" + reason : "");
                var noData = MakeText(message, 11, Color.FromRgb(176, 190, 197));
                var noDataRect = new Rect(0, bottom - noData.Height - 12, Math.Min(width, noData.Width + 16), noData.Height + 8);
                dc.DrawRoundedRectangle(
                    new SolidColorBrush(Color.FromArgb(215, 7, 16, 26)),
                    new Pen(new SolidColorBrush(Color.FromRgb(120, 144, 156)), 1),
                    noDataRect, 4, 4);
                dc.DrawText(noData, new Point(8, noDataRect.Top + 4));
                return;
            }

            var spec = _spec;
            var titleText = MakeText(
                spec.Unit.Length > 0 ? spec.Title + " (" + spec.Unit + ")" : spec.Title,
                11.5,
                Color.FromRgb(238, 246, 255),
                bold: true);
            var reasonText = spec.Reason.Length > 0 ? MakeText(spec.Reason, 10, Color.FromRgb(176, 190, 197)) : null;
            var sourceText = spec.Source.Length > 0 ? MakeText(spec.Source, 10, Color.FromRgb(176, 200, 220)) : null;

            // Example with bottom 400, a title 16 high and no reason or source: headerHeight 16,
            // barHeight max(60, 400-16-34) = 350, barBottom 388, barTop 38, panelTop 38-16-10 =
            // 12.
            double headerHeight = titleText.Height + (reasonText is not null ? reasonText.Height + 3 : 0);
            // The 60-DIP floor keeps the bar readable in short panels, so on those panels panelTop
            // can sit above the element's top edge.
            double barHeight = Math.Max(60, bottom - headerHeight - (sourceText?.Height ?? 0) - 34);
            double barBottom = bottom - (sourceText?.Height ?? 0) - 12;
            double barTop = barBottom - barHeight;
            double barX = 10;
            double barWidth = 14;
            double panelTop = barTop - headerHeight - (reasonText is not null ? 17 : 10);

            // The panel spans the full width, from panelTop down to the working bottom, and is
            // kept in a field after each render.
            _panelRect = new Rect(0, panelTop, width, bottom - panelTop);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(214, 7, 16, 26)), null, _panelRect, 6, 6);
            dc.DrawText(titleText, new Point(barX - 2, panelTop + 5));
            if (reasonText is not null)
            {
                dc.DrawText(reasonText, new Point(barX - 2, panelTop + 5 + titleText.Height + 3));
            }

            double span = spec.Max - spec.Min;
            // A negated comparison also catches NaN, so a zero, reversed or NaN range falls back
            // to a span of 1 instead of dividing by zero.
            if (!(span > 0)) span = 1;

            // Clamps the value into [Min, max(Min, Max)] and maps it linearly from barBottom
            // upward; with Min 0, Max 10 and the layout above, a value of 5 maps to 388 - 0.5*350
            // = 213.
            double ValueToY(double value)
            {
                return barBottom - (Math.Clamp(value, spec.Min, Math.Max(spec.Min, spec.Max)) - spec.Min) / span * barHeight;
            }

            Brush barFill;
            if (spec.Stops.Count > 0)
            {
                // Running the gradient from (0,1) to (0,0) puts offset 0 at the bar's bottom,
                // which matches ValueToY placing Min at barBottom.
                var gradient = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 1),
                    EndPoint = new Point(0, 0),
                };
                foreach (var (value, color) in spec.Stops)
                {
                    // Each stop's offset is its value's fraction of the range, clamped to 0..1, so
                    // stops outside the range pile up at the ends.
                    gradient.GradientStops.Add(new GradientStop(color, Math.Clamp((value - spec.Min) / span, 0, 1)));
                }
                barFill = gradient;
            }
            else
            {
                barFill = new SolidColorBrush(Color.FromRgb(74, 85, 96));
            }

            dc.DrawRectangle(
                barFill,
                new Pen(new SolidColorBrush(Color.FromArgb(180, 200, 230, 255)), 1),
                new Rect(barX, barTop, barWidth, barHeight));

            // Three ticks, at Min, the midpoint and Max, are printed in invariant culture with up
            // to three decimals and centred vertically on their values.
            foreach (double tick in new[] { spec.Min, (spec.Min + spec.Max) / 2, spec.Max })
            {
                var tickText = MakeText(tick.ToString("0.###", CultureInfo.InvariantCulture), 10.5, Color.FromRgb(218, 238, 255));
                dc.DrawText(tickText, new Point(barX + barWidth + 6, ValueToY(tick) - tickText.Height / 2));
            }

            var markPen = new Pen(Brushes.White, 2);
            foreach (var (value, label) in spec.Marks)
            {
                double y = ValueToY(value);
                // Mark lines extend 4 DIPs past each side of the bar, and their labels start 52
                // DIPs right of the bar, beyond the tick labels.
                dc.DrawLine(markPen, new Point(barX - 4, y), new Point(barX + barWidth + 4, y));
                var markText = MakeText(label, 10.5, Color.FromRgb(255, 213, 79));
                dc.DrawText(markText, new Point(barX + barWidth + 52, y - markText.Height / 2));
            }

            if (sourceText is not null)
            {
                // The source line sits 6 DIPs below the bar, inside the space reserved by
                // barBottom's source-height offset.
                dc.DrawText(sourceText, new Point(barX - 2, barBottom + 6));
            }
        }
    }

    internal sealed class TacticalBackdropOverlay : FrameworkElement
    {
        internal double MinElevM { get; set; }
        internal bool LargeFontMode { get; set; }
        internal bool VisibleDark { get; set; } = true;
        internal double MaxElevM { get; set; } = 30;

        public TacticalBackdropOverlay()
        {
            // Excluded from hit testing so that mouse input reaches the scene underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Nothing is drawn when hidden or when either side is below 40 DIPs.
            if (!VisibleDark || ActualWidth < 40 || ActualHeight < 40) return;

            var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(14, 120, 190, 220)), 1);
            var majorPen = new Pen(new SolidColorBrush(Color.FromArgb(26, 86, 200, 245)), 1);
            minorPen.Freeze();
            majorPen.Freeze();

            int lineIndex = 0;
            for (double x = 24; x < ActualWidth; x += 36, lineIndex++)
            {
                dc.DrawLine(lineIndex % 5 == 0 ? majorPen : minorPen, new Point(x, 0), new Point(x, ActualHeight));
            }
            lineIndex = 0;
            for (double y = 24; y < ActualHeight; y += 36, lineIndex++)
            {
                dc.DrawLine(lineIndex % 5 == 0 ? majorPen : minorPen, new Point(0, y), new Point(ActualWidth, y));
            }

            double scaleTop = 56;
            // The scale runs from 56 down to 126 above the bottom edge, but it is never shorter
            // than 60 DIPs.
            double scaleBottom = Math.Max(scaleTop + 60, ActualHeight - 126);
            double scaleX = ActualWidth - 18;
            var scalePen = new Pen(new SolidColorBrush(Color.FromArgb(150, 77, 182, 172)), 1.4);
            scalePen.Freeze();
            dc.DrawLine(scalePen, new Point(scaleX, scaleTop), new Point(scaleX, scaleBottom));

            // The range is at least 1 m, so equal or reversed limits still spread the labels; with
            // the defaults of 0 and 30, the six labels read 0.0, 6.0 … 30.0 m.
            double elevRange = Math.Max(1, MaxElevM - MinElevM);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Microsoft JhengHei UI");
            var labelBrush = new SolidColorBrush(Color.FromArgb(215, 178, 235, 242));
            labelBrush.Freeze();
            double fontSize = LargeFontMode ? 16 : 10.5;

            for (int i = 0; i <= 5; i++)
            {
                double t = i / 5.0;
                double y = scaleBottom - t * (scaleBottom - scaleTop);
                double elevation = MinElevM + t * elevRange;
                dc.DrawLine(scalePen, new Point(scaleX - 7, y), new Point(scaleX, y));
                var label = new FormattedText($"EL.{elevation:F1}m", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, labelBrush, dpi);
                // Labels are right-aligned 10 DIPs left of the scale line and centred on their
                // tick.
                dc.DrawText(label, new Point(scaleX - label.Width - 10, y - label.Height * 0.5));
            }
        }
    }

    /// <summary>Camera view clipping direction.</summary>
    public enum ClipAxis { None = 0, X = 1, Y = 2, Z = 3, ElementAligned = 4 }

    public enum NavigationHabitMode { IntuitiveSandbox = 0, ClassicCad = 1, BimModeling = 2, TouchPadRemote = 3 }
}

internal sealed class TriadOverlay : FrameworkElement
{
    /// <summary>
    /// Initial view angles in degrees, used until Set is called.
    /// </summary>
    private double _az = -55;
    private double _el = 32;

    internal bool IsDark { get; set; } = true;

    public void Set(double azimuthDeg, double elevationDeg)
    {
        _az = azimuthDeg; _el = elevationDeg;
        // Requests a redraw so the triad follows the new camera angles.
        InvalidateVisual();
    }

    // Same camera basis as the WPF SceneView camera, z-up right-handed (azimuth measured from +X).
    internal (string Label, Vector Dir)[] Axes()
    {
        // fwd points from the camera position on a unit sphere back toward the origin; right is
        // fwd × Z and up is right × fwd. At az 0 and el 0, fwd is (-1,0,0), right (0,1,0) and up
        // (0,0,1), so E projects to (0,0), N to (1,0) and Z to (0,-1), straight up on screen.
        double az = _az * Math.PI / 180.0, el = _el * Math.PI / 180.0;
        var fwd = -new Vector3D(
            Math.Cos(el) * Math.Cos(az),
            Math.Cos(el) * Math.Sin(az),
            Math.Sin(el));
        var right = Vector3D.CrossProduct(fwd, new Vector3D(0, 0, 1));
        right.Normalize();
        var up = Vector3D.CrossProduct(right, fwd);
        up.Normalize();
        return
        [
            Project("E", new Vector3D(1, 0, 0)),
            Project("N", new Vector3D(0, 1, 0)),
            Project("Z", new Vector3D(0, 0, 1)),
        ];

        (string, Vector) Project(string n, Vector3D v)
        {
            // Screen space: +X right, -Y up.
            return (n, new Vector(Vector3D.DotProduct(v, right), -Vector3D.DotProduct(v, up)));
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The axis length is 36% of the smaller side; the disc radius is that plus 14, which
        // leaves room for labels placed 9 beyond each tip.
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var r = Math.Min(ActualWidth, ActualHeight) * 0.36;

        // Backdrop disc, then the E/N/Z axes.
        var fill = IsDark
            ? CanvasThemePalette.Brush(205, 11, 22, 34)
            : CanvasThemePalette.Brush(150, 255, 255, 255);
        var b = IsDark
            ? CanvasThemePalette.Brush(180, 41, 182, 246)
            : CanvasThemePalette.Brush(120, 144, 164, 174);
        dc.DrawEllipse(fill, new Pen(b, 1), c, r + 14, r + 14);
        var lightColors = new Dictionary<string, Color>
        {
            ["E"] = Color.FromRgb(198, 40, 40),
            ["N"] = Color.FromRgb(46, 125, 50),
            ["Z"] = Color.FromRgb(21, 101, 192),
        };
        var darkColors = new Dictionary<string, Color>
        {
            ["E"] = Color.FromRgb(255, 107, 107),
            ["N"] = Color.FromRgb(74, 222, 128),
            ["Z"] = Color.FromRgb(56, 189, 248),
        };
        var axisColors = IsDark ? darkColors : lightColors;

        // OrderBy is stable and sorts Z last, so the vertical axis is drawn over E and N.
        foreach (var axis in Axes().OrderBy(a => a.Label == "Z" ? 1 : 0))
        {
            var w = new SolidColorBrush(axisColors[axis.Label]);
            var v = c + axis.Dir * r;
            dc.DrawLine(new Pen(w, 2.4)
            {
                EndLineCap = PenLineCap.Round,
            }, c, v);
            var j = new FormattedText(axis.Label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"), 12, w, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Each label is centred 9 DIPs beyond its axis tip along the same direction.
            var label = c + axis.Dir * (r + 9);
            dc.DrawText(j, new Point(label.X - j.Width / 2, label.Y - j.Height / 2));
        }
    }
}
