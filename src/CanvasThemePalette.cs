/*
 * Keeps shared static palette state (export override, presentation mode and scale) and decides
 * whether canvases draw in dark colors by combining those flags with the luminance of the app's
 * "Surface" brush. AdaptColorForDark lifts a color's HSL lightness for dark backgrounds, and Brush
 * hands out frozen, cached brushes for the results. EnterLightExportScope sets the export flag,
 * refreshes the given elements, and restores the earlier flag on dispose. RefreshElementTheme
 * walks a visual tree so that views redraw with the current palette.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio
{
    /// <summary>
    /// Adapts LightweightCanvas colors to dark app theme using HSL lightness targeting.
    /// </summary>
    public static class CanvasThemePalette
    {
        /// <summary>
        /// Keyed by the full ARGB color. Once it holds more than 2048 entries it is cleared all at
        /// once; brushes already handed out stay usable because they are frozen.
        /// </summary>
        private static readonly Dictionary<Color, SolidColorBrush> BrushCache = new();

        /// <summary>
        /// SVG export forces background + brush adaptation without flipping the live TabControl theme.
        /// </summary>
        public static bool ForceLightForExport { get; set; }

        /// <summary>
        /// 投影演讲模式：全局更粗、字号上浮的「投屏焦土」模式。
        /// </summary>
        public static bool IsPresentationMode { get; set; }

        /// <summary>
        /// 投影演讲模式的整体缩放倍数，范围 [1.0, 2.2]。
        /// </summary>
        private static double _presentationScale = 1.0;
        public static double PresentationScale
        {
            get => _presentationScale;
            set
            {
                // NaN or infinity falls back to 1.0 before clamping, so 3.0 stores 2.2 and 0.5
                // stores 1.0.
                if (!double.IsFinite(value)) value = 1.0;
                _presentationScale = Math.Clamp(value, 1.0, 2.2);
            }
        }

        /// <summary>
        /// 当前 presentation scale 下应使用的"字号倍率"。
        /// IsPresentationMode=false 时 = PresentationScale（默认 1.0，不影响原图）；
        /// IsPresentationMode=true  时 = max(1.25, PresentationScale)，避免小值导致文字过小。
        /// </summary>
        public static double EffectiveFontScale
        {
            get
            {
                // Outside presentation mode the scale passes through unchanged; inside it has a
                // floor of 1.25, so scale 1.0 gives 1.25 and 1.6 gives 1.6.
                if (!IsPresentationMode) return _presentationScale;
                return Math.Max(1.25, _presentationScale);
            }
        }

        /// <summary>
        /// 当前 presentation scale 下应使用的"线宽倍率"，演讲模式下与字号同步抬高，让投屏笔触有"焦土质感"。
        /// </summary>
        public static double EffectiveStrokeScale
        {
            get
            {
                if (!IsPresentationMode) return _presentationScale;
                // The stroke floor of 1.28 sits slightly above the font floor of 1.25.
                return Math.Max(1.28, _presentationScale);
            }
        }

        /// <summary>
        /// 检测应用是否处于深色主题（基于 Surface 背景色亮度）。
        /// </summary>
        public static bool IsDarkAppTheme()
        {
            // A missing application, a missing resource or a brush that is not solid all count as
            // a light theme.
            if (Application.Current?.Resources["Surface"] is not SolidColorBrush body) return false;
            var c = body.Color;
            // Uses Rec. 601 luma weights on the 0–255 scale. For example, a #303030 surface gives
            // 48, which is below 110, so the theme is dark.
            return (c.R * 0.299 + c.G * 0.587 + c.B * 0.114) < 110;
        }

        /// <summary>
        /// 当前画布是否应采用深色调绘制。
        /// - lockWhiteCanvas=true（SetCanvasBackground）：始终 false（白底锁死）。
        /// - ForceLightForExport=true（SVG 导出）：始终 false。
        /// - IsPresentationMode=true（投影演讲模式）：始终 false。
        /// - 否则：跟随应用全局深浅主题（IsDarkAppTheme）。
        /// </summary>
        public static bool ShouldUseDarkCanvas(bool lockWhiteCanvas = false)
        {
            // Short-circuit order means any of the three overrides returns false before the
            // resource lookup runs.
            return !ForceLightForExport && !IsPresentationMode && !lockWhiteCanvas && IsDarkAppTheme();
        }

        /// <summary>
        /// RAII 范围机：进入后强制使用浅色配色，离开后恢复之前的全局状态。
        /// 调用方负责在 SVG 导出等场景下自行调用 RefreshElementTheme。
        /// </summary>
        public static IDisposable EnterLightExportScope(params UIElement[] elements)
        {
            return new LightExportScope(elements);
        }

        private sealed class LightExportScope : IDisposable
        {
            private readonly bool _prevForceLight;
            private readonly UIElement[] _elements;
            private bool _disposed;

            public LightExportScope(UIElement[] elements)
            {
                // Saving the previous value lets nested scopes restore the outer scope's state
                // instead of switching light mode off entirely.
                _prevForceLight = ForceLightForExport;
                _elements = elements ?? Array.Empty<UIElement>();
                ForceLightForExport = true;
                // The constructor applies the light palette immediately, so the elements are
                // already light when the scope is returned.
                RefreshAll();
            }

            public void Dispose()
            {
                // Repeated Dispose calls do nothing after the first.
                if (_disposed) return;
                _disposed = true;
                ForceLightForExport = _prevForceLight;
                // If an outer scope still forces light, the elements already show light colors, so
                // no refresh is needed.
                if (!ForceLightForExport) RefreshAll();
            }

            private void RefreshAll()
            {
                foreach (var e in _elements)
                {
                    if (e == null) continue;
                    RefreshElementTheme(e);
                    e.InvalidateVisual();
                    // UpdateLayout runs layout synchronously, so code that reads the elements
                    // right after the scope changes sees the refreshed visuals.
                    e.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// 按当前全局主题（深色/浅色）刷新一棵视觉子树 —— 切主题后必须调用，否则已绘制的线条/文字颜色不会变。
        /// 使用带类型约束的 switch，只有对应类暴露了 RefreshTheme 才会被调用，避免反射。
        /// </summary>
        public static void RefreshElementTheme(DependencyObject? root)
        {
            if (root == null) return;
            RefreshSubtreeCore(root);
        }

        private static void RefreshSubtreeCore(DependencyObject node)
        {
            switch (node)
            {
                // Known view types rebuild their own colors, while any other UIElement is only
                // redrawn. The specific view cases must stay ahead of the general UIElement case.
                case SceneView sv:    sv.RefreshTheme(); break;
                case SectionView sec: sec.RefreshTheme(); break;
                case MapView mv:      mv.RefreshTheme(); break;
                case ChartView cv:    cv.RefreshTheme(); break;
                case UIElement ue:    ue.InvalidateVisual(); break;
            }
            // VisualTreeHelper accepts only Visual or Visual3D nodes. Recursion also continues
            // below the special views, so their nested elements refresh too.
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    if (child != null) RefreshSubtreeCore(child);
                }
            }
        }

        internal static SolidColorBrush Brush(Color c)
        {
            if (BrushCache.TryGetValue(c, out var b)) return b;
            if (BrushCache.Count > 2048) BrushCache.Clear();
            var created = new SolidColorBrush(c);
            // A frozen brush cannot be modified, so one cached instance can be shared by every
            // caller.
            created.Freeze();
            BrushCache[c] = created;
            return created;
        }

        internal static SolidColorBrush Brush(byte r, byte g, byte b)
            => Brush(Color.FromRgb(r, g, b));

        internal static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
            => Brush(Color.FromArgb(a, r, g, b));

        /// <summary>
        /// Lifts lightness for dark backgrounds while preserving hue/saturation (avoids repainting every shade to one gray).
        /// </summary>
        internal static Color AdaptColorForDark(Color c, double minLightness = 0.62)
        {
            // Fully transparent colors are returned unchanged.
            if (c.A == 0) return c;
            RgbToHsl(c.R, c.G, c.B, out var h, out var s, out var l);
            // Colors that are already at least minLightness are returned unchanged.
            if (l >= minLightness) return c;

            // Near-gray/neutral colors degrade into blue-gray artifacts when converted through HSL.
            // For neutral strokes, keep a cool gray ramp instead of hue-rotated tints.
            if (s < 0.12)
            {
                // Example: black with the default 0.62 becomes hue 210, saturation 0.16, lightness
                // max(0.76, 0.78) = 0.78.
                const double hue = 210;
                const double sat = 0.16;
                double lightVal = Math.Max(minLightness + 0.14, 0.78);
                return HslToColor(c.A, hue, sat, lightVal);
            }

            // Maps lightness 0..minLightness linearly onto minLightness..minLightness+0.14, so
            // darker inputs stay relatively darker. For example, l=0.31 with min 0.62 gives 0.62 +
            // 0.5×0.14 = 0.69. The 0.80 cap only takes effect when minLightness is above 0.66.
            double outLum = minLightness + (l / Math.Max(0.01, minLightness)) * 0.14;
            outLum = Math.Clamp(outLum, minLightness, 0.80);
            // Saturation is raised to at least 0.58 and capped at 0.92.
            double outSat = Math.Clamp(Math.Max(s, 0.58), 0, 0.92);
            return HslToColor(c.A, h, outSat, outLum);
        }

        private static void RgbToHsl(byte rByte, byte gByte, byte bByte, out double h, out double s, out double l)
        {
            double r = rByte / 255.0;
            double g = gByte / 255.0;
            double b = bByte / 255.0;
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            l = 0.5 * (max + min);
            double d = max - min;
            // Equal channels are achromatic, so hue and saturation are set to zero and only
            // lightness matters.
            if (d < 1e-7)
            {
                h = 0;
                s = 0;
                return;
            }

            // Standard HSL formulas with hue in degrees. In the red branch, adding 6 wraps a
            // negative (g−b) term into the 300–360 range.
            s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
            if (Math.Abs(max - r) < 1e-7)
                h = ((g - b) / d + (g < b ? 6.0 : 0)) * 60;
            else if (Math.Abs(max - g) < 1e-7)
                h = ((b - r) / d + 2.0) * 60;
            else
                h = ((r - g) / d + 4.0) * 60;
        }

        private static Color HslToColor(byte a, double h, double s, double l)
        {
            // Zero saturation yields a pure gray at lightness l.
            if (s <= 1e-7)
            {
                byte g = (byte)Math.Clamp(Math.Round(l * 255.0), 0, 255);
                return Color.FromArgb(a, g, g, g);
            }

            double q = l < 0.5 ? l * (1.0 + s) : l + s - l * s;
            double p = 2.0 * l - q;
            // Normalizes the hue into [0,1), including negative input or input of 360 and above.
            double hn = (h % 360.0) / 360.0;
            if (hn < 0) hn += 1.0;
            // Red and blue are sampled one third of a turn ahead of and behind green.
            double rn = HueToRgb(p, q, hn + 1.0 / 3.0);
            double gn = HueToRgb(p, q, hn);
            double bn = HueToRgb(p, q, hn - 1.0 / 3.0);
            byte R = (byte)Math.Clamp(Math.Round(rn * 255.0), 0, 255);
            byte G = (byte)Math.Clamp(Math.Round(gn * 255.0), 0, 255);
            byte B = (byte)Math.Clamp(Math.Round(bn * 255.0), 0, 255);
            return Color.FromArgb(a, R, G, B);
        }

        private static double HueToRgb(double p, double q, double t)
        {
            // Wraps t back into [0,1], then evaluates the piecewise ramp: rising, flat at q,
            // falling, then flat at p.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6.0 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
            return p;
        }
    }
}
